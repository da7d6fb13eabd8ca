/*
 * Defines the MediatR query for a paged list of an API client's player profiles, narrowed by the
 * given filter parameters. Its validator checks only the client id.
 */
using FluentValidation;
using MediatR;
using CommonUtils;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Domain.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.PlayerProfiles
{
    public class ReadPlayerProfilesCommand : IRequest<BusinessActionResult<PagingResult<PlayerProfile>>>
    {
        public int                     ApiClientId { get; }
        public PlayerProfileFilterParams FilterParams  { get; }

        public ReadPlayerProfilesCommand(
            int api_client_id,
            PlayerProfileFilterParams filter_params)
        {
            ApiClientId = api_client_id;
            FilterParams  = filter_params;
        }

        public override string ToString()
        {
            var serialized = JsonConvert.SerializeObject(this);
            // The filter object is serialized in full, nested inside the command's JSON.
            return $"ReadPlayerProfilesCommand: {serialized}";
        }
    }

    public class ReadPlayerProfilesValidator : AbstractValidator<ReadPlayerProfilesCommand>
    {
        public ReadPlayerProfilesValidator()
        {
            // The filter parameters have no rule here, so a null filter passes validation and
            // reaches the handler as null.
            RuleFor(x => x.ApiClientId).NotEmpty();
        }
    }
}
