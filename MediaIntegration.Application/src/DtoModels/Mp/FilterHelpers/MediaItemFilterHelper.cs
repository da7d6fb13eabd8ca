/*
 * Filters PhDto items by the optional criteria in MediaItemsFilterParams, sorts the survivors by
 * name, cuts out one page with PagingResultFactory and maps only that page to MediaItemInfo
 * through AutoMapper, copying the paging figures across unchanged.
 */
using AutoMapper;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using System.Collections.Generic;
using System.Linq;

namespace MediaIntegration.Application.DtoModels.Mp.FilterHelpers
{
    public static class MediaItemFilterHelper
    {
        /// <summary>
        /// Each criterion applies only when set, and all set criteria must hold together; the Where
        /// calls stack lazily and run once, when the sorted list is built.
        /// </summary>
        public static PagingResult<MediaItemInfo> FilterAndMap(IEnumerable<PhDto> phs,
            MediaItemsFilterParams filter_params, IMapper mapper)
        {
            // Filter
            if (filter_params.IdsIncludeIn != null && filter_params.IdsIncludeIn.Any())
            {
                // A null or empty include list means no id restriction rather than matching
                // nothing.
                phs = phs.Where(x => filter_params.IdsIncludeIn.Contains(x.Id));
            }

            if (filter_params.IdsExcludeIn != null && filter_params.IdsExcludeIn.Any())
            {
                phs = phs.Where(x => !filter_params.IdsExcludeIn.Contains(x.Id));
            }

            if (filter_params.CreatedAfter.HasValue)
            {
                // Both date bounds are inclusive, so equal CreatedAfter and CreatedBefore keep
                // items added at exactly that instant.
                phs = phs.Where(x => x.AddDate >= filter_params.CreatedAfter);
            }

            if (filter_params.CreatedBefore.HasValue)
            {
                phs = phs.Where(x => x.AddDate <= filter_params.CreatedBefore);
            }

            if (!string.IsNullOrEmpty(filter_params.NameStartWith))
            {
                // Case-insensitive prefix match by uppercasing both sides with the invariant
                // culture; prefix "ne" keeps "News".
                phs = phs.Where(x => x.Name.ToUpperInvariant()
                    .StartsWith(filter_params.NameStartWith.ToUpperInvariant()));
            }

            if (filter_params.MediaTypes != null && filter_params.MediaTypes.Any())
            {
                phs = phs.Where(x => filter_params.MediaTypes.Contains(x.Type));
            }

            // Page
            var filteredList = phs.OrderBy(x => x.Name).ToList();

            // Sorting by name before paging gives the same page contents for the same data and
            // parameters.
            var pageListResult = PagingResultFactory.Build(filteredList, filter_params);

            // Map
            var items = mapper.Map<List<MediaItemInfo>>(pageListResult.PageItems);

            // Map filtered
            var filteredResults = new PagingResult<MediaItemInfo>
            {
                Total = pageListResult.Total,
                Page = pageListResult.Page,
                PerPage = pageListResult.PerPage,
                PageItems = items
            };

            return filteredResults;
        }
    }
}
