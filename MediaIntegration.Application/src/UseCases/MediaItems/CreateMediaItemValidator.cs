/*
 * Checks a media item for creation: the id must be empty (its default value), the name must be 1
 * to 260 characters, the type must not be Undefined, and the duration must be from 0 to the
 * configured maximum in milliseconds.
 */
using FluentValidation;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Configs;
using MediaIntegration.Domain.D2Models.Enums;

namespace MediaIntegration.Application.UseCases.MediaItems
{
	public class CreateMediaItemValidator : AbstractValidator<MediaItem>
	{
		public CreateMediaItemValidator()
		{
			RuleFor(x => x.Id).Empty();
			RuleFor(x => x.Name).NotEmpty().MaximumLength(260);
			RuleFor(x => x.Type).NotEqual(MediaType.Undefined);
			RuleFor(x => x.Duration).InclusiveBetween(0, IntegrationApiConfig.MAX_MEDIA_ITEM_DURATION_MS); // 1 hour
		}
	}
}
