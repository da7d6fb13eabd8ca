/*
 * Checks a media item for update with the same name, type and duration rules as
 * CreateMediaItemValidator. The one difference is the id: here it must be set rather than empty,
 * so an item that still has its default id fails.
 */
using FluentValidation;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Configs;
using MediaIntegration.Domain.D2Models.Enums;

namespace MediaIntegration.Application.UseCases.MediaItems
{
    public class UpdateMediaItemValidator : AbstractValidator<MediaItem>
    {
        public UpdateMediaItemValidator()
        {
            RuleFor(x => x.Id).NotEmpty();
            RuleFor(x => x.Name).NotEmpty().MaximumLength(260);
            RuleFor(x => x.Type).NotEqual(MediaType.Undefined);
            RuleFor(x => x.Duration).InclusiveBetween(0, IntegrationApiConfig.MAX_MEDIA_ITEM_DURATION_MS); // 1 hour
        }
    }
}
