using FluentValidation;
using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class UpdatePlayerMediaPlanFullValidator : AbstractValidator<UpdatePlayerMediaPlanFullCommand>
    {
        public UpdatePlayerMediaPlanFullValidator()
        {
            RuleFor(x => x.ApiClientId)
                .NotEmpty();
            // A null MediaPlan inside a non-null PlayerMediaPlanFull fails NotNull, and its Id is
            // checked only when it is there.
            RuleFor(x => x.PlayerMediaPlanFull)
                .NotNull()
                .ChildRules(x => { x.RuleFor(i => i.MediaPlan).NotNull(); x.RuleFor(i => i.MediaPlan.Id).NotEmpty().When(i => i.MediaPlan != null); });
            // Interval is required only for Reserved plans; the null check keeps this condition
            // from throwing when PlayerMediaPlanFull itself is missing.
            RuleFor(x => x.Interval)
                .NotEmpty()
                .When(x => x.PlayerMediaPlanFull != null && x.PlayerMediaPlanFull.Status == MediaPlanStatus.Reserved);
            // Compared only when both bounds are given, so an open-ended range with either side
            // null passes.
            RuleFor(x => x.EndTime)
                .GreaterThan(x => x.StartTime)
                .When(x => x.StartTime.HasValue && x.EndTime.HasValue);
        }
    }
}
