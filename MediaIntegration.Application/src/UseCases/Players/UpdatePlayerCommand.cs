/*
 * Defines the MediatR request to update one player of an API client, which returns player info.
 * Its validator requires a client id and a player that meets the player rules.
 */
using FluentValidation;
using MediatR;
using CommonUtils;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Domain.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.Players
{
    public class UpdatePlayerCommand : IRequest<BusinessActionResult<PlayerInfo>>
    {
        public int ApiClientId { get; }
        public Player Player   { get; }

        public UpdatePlayerCommand(int api_client_id, Player player)
        {
            ApiClientId = api_client_id;
            Player      = player;
        }

        public override string ToString()
        {
            var serialized = JsonConvert.SerializeObject(this);
            return $"UpdatePlayerCommand: {serialized}";
        }
    }

    public class UpdatePlayerValidator : AbstractValidator<UpdatePlayerCommand>
    {
        public UpdatePlayerValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            // A null player fails NotNull and skips the nested PlayerValidator; otherwise the
            // player's id, name and sync period are checked as well.
            RuleFor(x => x.Player).NotNull()
                                  .SetValidator(new PlayerValidator());
        }
    }
}
