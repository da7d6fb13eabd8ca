using AutoMapper;
using CommonUtils;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Newtonsoft.Json;
// ReSharper disable once CheckNamespace

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    #region Command

    /// <summary>
    /// Read request for the player and profiles linked to one media plan. It has no validator or
    /// handler of its own among these files.
    /// </summary>
    public class ReadMediaPlanToPlayerAndProfilesCommand : IRequest<BusinessActionResult<MediaPlanToPlayerAndProfiles>>
    {
        public int ApiClientId { get; }
        public int Id { get; }

        public ReadMediaPlanToPlayerAndProfilesCommand(int api_client_id, int id)
        {
            ApiClientId = api_client_id;
            Id = id;
        }
        /// <summary>
        /// Serialises only the two ids, so this is cheap to log.
        /// </summary>
        public override string ToString()
        {
            var json = JsonConvert.SerializeObject(this);
            return $"ReadMediaPlanToPlayerAndProfilesCommand: {json}";
        }
    }

    #endregion
}
