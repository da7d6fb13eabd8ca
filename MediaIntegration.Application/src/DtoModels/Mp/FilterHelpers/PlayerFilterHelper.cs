/*
 * Filters PlayerDto records by the optional criteria in PlayerFilterParams, pages the result with
 * PagingResultFactory and maps only the page's items to PlayerInfo through AutoMapper. No sort is
 * applied, so pages follow the order of the incoming sequence.
 */
using AutoMapper;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using System.Collections.Generic;
using System.Linq;

namespace MediaIntegration.Application.DtoModels.Mp.FilterHelpers
{
    public static class PlayerFilterHelper
    {
        public static PagingResult<PlayerInfo> FilterAndMap(IEnumerable<PlayerDto> players, 
            PlayerFilterParams filter_params, IMapper mapper)
        {
            // Filter
            if (filter_params.IdsIncludeIn != null && filter_params.IdsIncludeIn.Any())
            {
                // A null or empty id list leaves players unfiltered.
                players = players.Where(x => filter_params.IdsIncludeIn.Contains(x.Id));
            }

            if (!string.IsNullOrEmpty(filter_params.NameStartWith))
            {
                // Players with no ExtName are dropped whenever a prefix is given; the match
                // ignores case via invariant uppercasing.
                players = players.Where(x => x.ExtName != null && x.ExtName.ToUpperInvariant()
                    .StartsWith(filter_params.NameStartWith.ToUpperInvariant()));
            }

            // Nullable criteria filter only when they hold a value, so a null SyncEnabled keeps
            // both synced and unsynced players.
            if (filter_params.ScheduleId.HasValue)
            {
                players = players.Where(x => x.ScheduleId == filter_params.ScheduleId.Value);
            }

            if (filter_params.SyncEnabled.HasValue)
            {
                players = players.Where(x => x.SyncEnabled == filter_params.SyncEnabled.Value);
            }

            if (filter_params.PlaybackEnabled.HasValue)
            {
                players = players.Where(x => x.PlaybackEnabled == filter_params.PlaybackEnabled.Value);
            }

            // Page
            var pageListResult = PagingResultFactory.Build(players.ToList(), filter_params);

            // Map
            var pageItems = mapper.Map<List<PlayerInfo>>(pageListResult.PageItems);

            // Map filtered
            var filteredResults = new PagingResult<PlayerInfo>
            {
                Total = pageListResult.Total,
                Page = pageListResult.Page,
                PerPage = pageListResult.PerPage,
                PageItems = pageItems
            };

            // Total, Page and PerPage are copied unchanged from the paging step; only the items
            // are mapped.
            return filteredResults;
        }
    }
}
