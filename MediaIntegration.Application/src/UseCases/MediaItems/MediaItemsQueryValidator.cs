/*
 * Validates paged media item queries using only the rules of the base paging validator.
 */
using MediaIntegration.Domain.ApiModels;

namespace MediaIntegration.Application.UseCases.MediaItems
{
    public class MediaItemsQueryValidator : BasePagingQueryValidator<MediaItemsFilterParams>
    {
        /// <summary>
        /// Adds no rules of its own.
        /// </summary>
        public MediaItemsQueryValidator()
        {
        }
    }
}
