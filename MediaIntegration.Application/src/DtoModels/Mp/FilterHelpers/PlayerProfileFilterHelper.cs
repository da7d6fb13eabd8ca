/*
 * Narrows player profile DTOs by an id list and by case-insensitive prefixes of name, address and
 * root path, then pages the matches and maps only that page to PlayerProfile models. The Where
 * calls stack deferred predicates on the input sequence, and all of them run once, when ToList
 * builds the list passed to PagingResultFactory.Build. The paging fields of that result are copied
 * onto a new PagingResult of the mapped type.
 */
using AutoMapper;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using System.Collections.Generic;
using System.Linq;

namespace MediaIntegration.Application.DtoModels.Mp.FilterHelpers
{
    public static class PlayerProfileFilterHelper
    {
        /// <summary>
        /// Profiles are not sorted before paging, so page contents follow the input order of
        /// profiles.
        /// </summary>
        public static PagingResult<PlayerProfile> FilterAndMap(IEnumerable<PlayerProfileDto> profiles, 
            PlayerProfileFilterParams filter_params, IMapper mapper)
        {
            // Filter
            if (filter_params.IdsIncludeIn != null && filter_params.IdsIncludeIn.Any())
            {
                // A null or empty id list leaves profiles unfiltered rather than excluding all of
                // them, and Contains is checked once for each profile.
                profiles = profiles.Where(x => filter_params.IdsIncludeIn.Contains(x.Id));
            }

            // Each string prefix filter ignores case and applies only when its parameter is
            // non-empty; all set filters must match.
            if (!string.IsNullOrEmpty(filter_params.NameStartWith))
            {
                profiles = profiles.Where(x => x.Name.ToUpperInvariant()
                    .StartsWith(filter_params.NameStartWith.ToUpperInvariant()));
            }

            if (!string.IsNullOrEmpty(filter_params.AddressStartWith))
            {
                profiles = profiles.Where(x => x.Address != null && x.Address.ToUpperInvariant()
                    .StartsWith(filter_params.AddressStartWith.ToUpperInvariant()));
            }

            // For example, a prefix of "ab" keeps the paths "AB/12" and "ab" but drops profiles
            // whose PathToRootId is null.
            if (!string.IsNullOrEmpty(filter_params.PathToRootIdStartWith))
            {
                profiles = profiles.Where(x => x.PathToRootId != null && x.PathToRootId.ToUpperInvariant()
                    .StartsWith(filter_params.PathToRootIdStartWith.ToUpperInvariant()));
            }

            // Page
            var pageListResult = PagingResultFactory.Build(profiles.ToList(), filter_params);

            // Map
            var pageItems = mapper.Map<List<PlayerProfile>>(pageListResult.PageItems);

            // Map filtered
            var filteredResults = new PagingResult<PlayerProfile>
            {
                Total = pageListResult.Total,
                Page = pageListResult.Page,
                PerPage = pageListResult.PerPage,
                PageItems = pageItems
            };

            return filteredResults;
        }
    }
}
