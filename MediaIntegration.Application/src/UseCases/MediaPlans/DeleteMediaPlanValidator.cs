/*
 * Rejects a delete whose ApiClientId or Id is zero, the default int that NotEmpty treats as empty.
 */
using FluentValidation;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class DeleteMediaPlanValidator : AbstractValidator<DeleteMediaPlanCommand>
    {
        public DeleteMediaPlanValidator()
        {
            RuleFor(x => x.ApiClientId)
                .NotEmpty();
            RuleFor(x => x.Id)
                .NotEmpty();
        }
    }
}
