/*
 * Holds a covenantee's name and user id, its API user and user, and its media plans in a
 * concurrent dictionary keyed by int.
 */
using System.Collections.Concurrent;
using CommonUtils.Models;
using MediaIntegration.Application.DtoModels.ApiAdministration;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class CovenanteeDto : BaseTrackableDtoModel
    {
        /// <summary>
        /// Starts MediaPlans empty so it is not null unless it is reassigned.
        /// </summary>
        public CovenanteeDto()
        {
            MediaPlans = new ConcurrentDictionary<int, MediaPlanDto>();
        }

        public int UserId { get; set; }

        public string Name { get; set; }

        public virtual ConcurrentDictionary<int, MediaPlanDto> MediaPlans { get; set; }

        public virtual ApiUserDto ApiUser { get; set; }

        public virtual UserDto User { get; set; }
    }
}
