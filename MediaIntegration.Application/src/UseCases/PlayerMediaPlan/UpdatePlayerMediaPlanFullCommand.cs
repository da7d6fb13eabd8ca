/*
 * Defines the command for updating a full player media plan for an API client, together with an
 * optional interval and optional start and end times. Its result type is
 * PlayerMediaPlanFullResult.
 */
using CommonUtils;
using FluentValidation;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Newtonsoft.Json;
using System;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class UpdatePlayerMediaPlanFullCommand : IRequest<BusinessActionResult<PlayerMediaPlanFullResult>>
    {
        public int ApiClientId { get; }
        public PlayerMediaPlanFull PlayerMediaPlanFull { get; }
        /// <summary>
        /// Interval, StartTime and EndTime are all nullable and stored as given, and the
        /// constructor checks none of them.
        /// </summary>
        public int? Interval { get; }
        public DateTime? StartTime { get; }
        public DateTime? EndTime { get; }

        public UpdatePlayerMediaPlanFullCommand(int api_client_id, PlayerMediaPlanFull media_plan, int? interval, DateTime? start_time, DateTime? end_time)
        {
            ApiClientId = api_client_id;
            PlayerMediaPlanFull = media_plan;
            Interval = interval;
            StartTime = start_time;
            EndTime = end_time;
        }

        public override string ToString()
        {
            // The output is prefixed UpdatePlayerMediaPlanFullCommand:, with PlayerMediaPlanFull
            // serialized as nested JSON.
            string obj_string = JsonConvert.SerializeObject(this);
            return $"{GetType().Name}: {obj_string}";
        }
    }
}
