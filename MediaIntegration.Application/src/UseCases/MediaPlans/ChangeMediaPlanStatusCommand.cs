/*
 * Carries a request to set one media plan, picked by Id for an API client, to a given status with
 * an optional Interval. Its MediatR handler answers with a BusinessActionResult holding
 * MediaPlanInfo.
 */
using CommonUtils;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Enums;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class ChangeMediaPlanStatusCommand : IRequest<BusinessActionResult<MediaPlanInfo>>
    {
        public int ApiClientId { get; }
        public int Id { get; }
        public int? Interval { get; }
        public MediaPlanStatus MediaPlanStatus { get; }

        public ChangeMediaPlanStatusCommand(int api_client_id, int id, MediaPlanStatus status, int? interval)
        {
            ApiClientId = api_client_id;
            Id = id;
            Interval = interval;
            MediaPlanStatus = status;
        }

        /// <summary>
        /// Serializes every public property to JSON behind a type label, e.g.
        /// ChangeMediaPlanStatusCommand: {"ApiClientId":5,"Id":12,...}, giving a readable form for
        /// the handler's log call.
        /// </summary>
        public override string ToString()
        {
            var json = JsonConvert.SerializeObject(this);
            return $"ChangeMediaPlanStatusCommand: {json}";
        }
    }
}
