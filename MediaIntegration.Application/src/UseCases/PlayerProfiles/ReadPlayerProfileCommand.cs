/*
 * Defines the MediatR query for one player profile, identified by API client id and profile id,
 * along with a validator that requires both ids.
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

namespace MediaIntegration.Application.UseCases.PlayerProfiles
{
    public class ReadPlayerProfileCommand : IRequest<BusinessActionResult<PlayerProfile>>
    {
        public int ApiClientId      { get; }
        public int PlayerProfileId  { get; }

        public ReadPlayerProfileCommand(int api_client_id, int player_profile_id)
        {
            ApiClientId = api_client_id;
            PlayerProfileId = player_profile_id;
        }

        public override string ToString()
        {
            var serialized = JsonConvert.SerializeObject(this);
            // For client 2 and profile 40 this gives ReadPlayerProfileCommand:
            // {"ApiClientId":2,"PlayerProfileId":40}.
            return $"ReadPlayerProfileCommand: {serialized}";
        }
    }

    public class ReadPlayerProfileValidator : AbstractValidator<ReadPlayerProfileCommand>
    {
        public ReadPlayerProfileValidator()
        {
            // Zero, the int default, fails NotEmpty, while negative values pass these rules.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.PlayerProfileId).NotEmpty();
        }
    }
}
