/*
 * Only a client id of 0 fails this validator.
 */
using FluentValidation;

namespace MediaIntegration.Application.UseCases.Hooks
{
    public class UnsubscribeCommandValidator : AbstractValidator<UnsubscribeCommand>
    {
        public UnsubscribeCommandValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
        }
    }
}
