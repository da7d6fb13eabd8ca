/*
 * Carries the spots to update for one player media plan, chosen by Id for an API client, with an
 * optional time window; its answer is a GroupUpdateResult of Spot.
 */
using System;
using System.Collections.Generic;
using CommonUtils;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class UpdatePlayerMediaPlanSpotsCommand : IRequest<BusinessActionResult<GroupUpdateResult<Spot>>>
    {
        public int ApiClientId { get; }
        public int Id { get; }
        public List<Spot> Spots { get; }
        /// <summary>
        /// Either bound may be null; the validator compares them only when both are set.
        /// </summary>
        public DateTime? StartTime { get; }
        public DateTime? EndTime { get; }

        public UpdatePlayerMediaPlanSpotsCommand(int api_client_id, int id, List<Spot> spots, DateTime? start_time, DateTime? end_time)
        {
            ApiClientId = api_client_id;
            Id = id;
            Spots = spots;
            StartTime = start_time;
            EndTime = end_time;
        }

        /// <summary>
        /// Serializes all five properties, the whole Spots list included, behind the type label.
        /// </summary>
        public override string ToString()
        {
            var str = JsonConvert.SerializeObject(this);
            return $"UpdatePlayerMediaPlanSpotsCommand: {str}";
        }
    }
}
