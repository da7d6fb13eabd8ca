using CommonUtils;
using MediaIntegration.Domain.ApiModels;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    /// <summary>
    /// Request to create a media plan for an API client, with an interval used by Reserved plans.
    /// </summary>
    public class CreateMediaPlanCommand : IRequest<BusinessActionResult<MediaPlanInfo>>
    {
        public int ApiClientId { get; }
        public MediaPlanInfo MediaPlan { get; }
        public int? Interval { get; }

        public CreateMediaPlanCommand(int api_client_id, MediaPlanInfo media_plan, int? interval)
        {
            ApiClientId = api_client_id;
            MediaPlan = media_plan;
            Interval = interval;
        }

        public override string ToString()
        {
            var json = JsonConvert.SerializeObject(this);
            return $"CreateMediaPlanCommand: {json}";
        }
    }
}
