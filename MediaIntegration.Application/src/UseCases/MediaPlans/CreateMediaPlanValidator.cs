using FluentValidation;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class CreateMediaPlanValidator : AbstractValidator<CreateMediaPlanCommand>
    {
        public CreateMediaPlanValidator()
        {
            RuleFor(x => x.ApiClientId)
                .NotEmpty();
            RuleFor(x => x.MediaPlan)
               .NotNull();
            // Null Interval or zero fails for Reserved plans; the MediaPlan null check prevents an
            // exception when NotNull already failed.
            RuleFor(x => x.Interval)
                .NotEmpty()
                .When(x => x.MediaPlan != null && x.MediaPlan.Status == MediaPlanStatus.Reserved);

        }
    }
}
