/*
 * Requires a non-zero client id and a subscription object, whose callback URL
 * WebHookSubscriptionValidator then checks.
 */
using FluentValidation;

namespace MediaIntegration.Application.UseCases.Hooks
{
    public class SubscribeCommandValidator : AbstractValidator<SubscribeCommand>
    {
        public SubscribeCommandValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.Subscription).NotNull()
			.SetValidator(new WebHookSubscriptionValidator());
        }
    }
}
