/*
 * Holds the client and plan ids for deleting one media plan; its answer is a non-generic
 * BusinessActionResult.
 */
using CommonUtils;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class DeleteMediaPlanCommand : IRequest<BusinessActionResult>
    {
        public int ApiClientId { get; }
        public int Id { get; }

        public DeleteMediaPlanCommand(int api_client_id, int id)
        {
            ApiClientId = api_client_id;
            Id = id;
        }

        /// <summary>
        /// Produces the type label followed by both ids as JSON, e.g. {"ApiClientId":5,"Id":12}.
        /// </summary>
        public override string ToString()
        {
            var str = JsonConvert.SerializeObject(this);
            return $"DeleteMediaPlanCommand: {str}";
        }
    }
}
