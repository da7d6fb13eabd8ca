/*
 * Accepts a callback URL only if it is an absolute http or https URI whose host is not a loopback
 * address. Any other value fails with a message naming the property and quoting its value.
 */
using System;
using FluentValidation;
using MediaIntegration.Domain.ApiModels.WebHooks;

namespace MediaIntegration.Application.UseCases.Hooks
{
    public class WebHookSubscriptionValidator : AbstractValidator<WebHookSubscription>
    {
        public WebHookSubscriptionValidator()
        {
            RuleFor(x => x.CallbackUrl).Must(LinkIsValidUri).WithMessage("{PropertyName} '{PropertyValue}' is not valid");
        }

        private static bool LinkIsValidUri(string link)
        {
            if(string.IsNullOrWhiteSpace(link))
            {
                return false;
            }

            // Relative paths, other schemes such as ftp, and unparsable strings all fall through
            // to false.
            if (Uri.TryCreate(link, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // A localhost or 127.x host fails here even when its scheme is valid.
                return !uri.IsLoopback;
            }
            return false;
        }
    }
}
