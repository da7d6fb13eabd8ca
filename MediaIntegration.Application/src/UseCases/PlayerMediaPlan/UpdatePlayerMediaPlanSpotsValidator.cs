/*
 * Checks the spots update: nonzero client and plan ids, an end after the start when both are set,
 * and each spot non-null.
 */
using FluentValidation;
using MediaIntegration.Application.UseCases.MediaPlans;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class UpdatePlayerMediaPlanSpotsValidator : AbstractValidator<UpdatePlayerMediaPlanSpotsCommand>
    {
        public UpdatePlayerMediaPlanSpotsValidator()
        {
            RuleFor(x => x.ApiClientId)
                .NotEmpty();
            RuleFor(x => x.Id)
                .NotEmpty();
            RuleFor(x => x.EndTime)
                .GreaterThan(x => x.StartTime)
                .When(x => x.StartTime.HasValue && x.EndTime.HasValue);
            // Each element is checked on its own; a null third spot fails with "Spot 2 is
            // required." since the index is zero-based.
            RuleForEach(x => x.Spots)
                .NotNull()
                .WithMessage("Spot {CollectionIndex} is required.")
                .SetValidator(new UpdateSpotValidator());
        }
    }
}
