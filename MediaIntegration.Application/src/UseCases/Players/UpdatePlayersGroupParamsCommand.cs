/*
 * Defines the MediatR request that applies one set of group parameters to several players of an
 * API client at once, returning a group update result. The file also holds its validator, whose
 * rules are added through a public AddRules method called from the constructor.
 */
using System.Collections.Generic;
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

namespace MediaIntegration.Application.UseCases.Players
{
    public class UpdatePlayersGroupParamsCommand : IRequest<BusinessActionResult<GroupUpdateResult<int>>>
    {
        public int                ApiClientId { get; }
        /// <summary>
        /// The list reference is stored as given, so later changes the caller makes to that list
        /// show up in the command.
        /// </summary>
        public List<int>          PlayerIds   { get; } 
        public PlayerGroupParams  GroupParams { get; }

        public UpdatePlayersGroupParamsCommand(int                api_client_id,
                                               List<int>          player_ids   , 
                                               PlayerGroupParams  group_params)
        {
            ApiClientId = api_client_id;
            PlayerIds   = player_ids;
            GroupParams = group_params;
        }
        public override string ToString()
        {
            var serialized = JsonConvert.SerializeObject(this);
            return $"UpdatePlayersGroupParamsCommand: {serialized}";
        }
    }

    public class UpdatePlayersGroupParamsValidator : AbstractValidator<UpdatePlayersGroupParamsCommand>
    {
        public UpdatePlayersGroupParamsValidator()
        {
            AddRules();
        }

        public void AddRules()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            // NotEmpty on the list fails for null or for zero items; GroupParams has no rule, so a
            // null value passes.
            RuleFor(x => x.PlayerIds).NotEmpty();
        }
    }
}
