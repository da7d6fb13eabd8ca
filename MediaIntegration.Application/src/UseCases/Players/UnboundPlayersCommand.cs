/*
 * Defines a MediatR request that carries an API client ID and a list of player IDs and yields a
 * GroupUpdateResult keyed by int, together with its validator.
 */
using System.Collections.Generic;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.Common;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.Players
{
    public class UnboundPlayersCommand : IRequest<BusinessActionResult<GroupUpdateResult<int>>>
    {
        public int ApiClientId { get; }
        public List<int> PlayerIds { get; }

        public UnboundPlayersCommand(int api_client_id, List<int> player_ids)
        {
            ApiClientId = api_client_id;
            PlayerIds = player_ids;
        }

        public override string ToString()
        {
            string serializedObject = JsonConvert.SerializeObject(this);
            return $"{nameof(UnboundPlayersCommand)}: {serializedObject}";
        }
    }

    public class UnboundPlayersCommandValidator : AbstractValidator<UnboundPlayersCommand>
    {
        public UnboundPlayersCommandValidator()
        {
            AddRules();
        }

        /// <summary>
        /// NotEmpty on the list rejects both null and an empty list; the IDs inside it, zeros and
        /// duplicates included, are not checked.
        /// </summary>
        public void AddRules()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.PlayerIds).NotEmpty();
        }
    }
}
