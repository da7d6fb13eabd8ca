/*
 * Holds a player profile's name, address and path to root id, the ids of its players, and its
 * links to media plans and players in concurrent dictionaries keyed by int; all three collections
 * start empty.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class PlayerProfileDto : BaseTrackableDtoModel
    {
        public string Name { get; set; }

        public string Address { get; set; }

        public string PathToRootId { get; set; }

        public virtual List<int> PlayerIds { get; set; } = new List<int>();

        public ConcurrentDictionary<int, PlayerProfileToMediaPlanDto> PlayerProfileToMediaPlans { get; set; } =
            new ConcurrentDictionary<int, PlayerProfileToMediaPlanDto>();

        public ConcurrentDictionary<int, PlayerToPlayerProfileDto> PlayerProfileToPlayers { get; set; } =
            new ConcurrentDictionary<int, PlayerToPlayerProfileDto>();
    }
}
