/*
 * Reads the spots of a player media plan for an API client, with optional start and end times, and
 * returns them as a sequence of Spot. The handler forwards the client id, plan id and both times
 * to the player media plan integration API. It returns that result without mapping.
 */
using AutoMapper;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Application.Utils;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class ReadPlayerMediaPlanSpotsCommand : IRequest<BusinessActionResult<IEnumerable<Spot>>>
    {
        public int ApiClientId { get; }
        public int Id { get; }
        /// <summary>
        /// Both times are nullable and passed through as given. Nothing here orders them or
        /// requires either of them.
        /// </summary>
        public DateTime? StartTime { get; }
        public DateTime? EndTime { get; }

        public ReadPlayerMediaPlanSpotsCommand(int api_client_id, int id, DateTime? start_time, DateTime? end_time)
        {
            ApiClientId = api_client_id;
            Id = id;
            StartTime = start_time;
            EndTime = end_time;
        }

        public override string ToString()
        {
            string obj_string = JsonConvert.SerializeObject(this);
            // The prefix is the fixed text ReadMediaPlanSpotsCommand rather than GetType().Name as
            // in the other commands, so these log lines carry that label.
            return $"ReadMediaPlanSpotsCommand: {obj_string}";
        }
    }

    public class ReadPlayerMediaPlanSpotsHandler : IRequestHandler<ReadPlayerMediaPlanSpotsCommand, BusinessActionResult<IEnumerable<Spot>>>
    {
        private readonly IPlayerMediaPlanIntegrationApi _playerMediaPlanIntegrationApi;

        public ReadPlayerMediaPlanSpotsHandler(IPlayerMediaPlanIntegrationApi player_media_plan_integration_api)
        {
            _playerMediaPlanIntegrationApi = player_media_plan_integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<Spot>>> Handle(ReadPlayerMediaPlanSpotsCommand request, CancellationToken cancellation_token)
        {
            // The cancellation token is not forwarded to the API call.
            return await _playerMediaPlanIntegrationApi.ReadMediaPlanSpotsAsync(request.ApiClientId, request.Id, request.StartTime, request.EndTime);
        }
    }
}
