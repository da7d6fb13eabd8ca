/*
 * Defines the MediatR request to change an existing player profile, holding the client id, the
 * full profile and a flag for a unique-name check. Unlike creation, it takes the complete
 * PlayerProfile type rather than the base type and checks it with a separate update validator.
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
    public class UpdatePlayerProfileCommand : IRequest<BusinessActionResult<PlayerProfile>>
    {
        public int             ApiClientId     { get; }
        public PlayerProfile   PlayerProfile   { get; }
        public bool            CheckUniqueName { get; }

        public UpdatePlayerProfileCommand(
            int             api_client_id,
            PlayerProfile   player_profile,
            bool            check_unique_name)
        {
            ApiClientId     = api_client_id;
            PlayerProfile   = player_profile;
            CheckUniqueName = check_unique_name;
        }

        public override string ToString()
        {
            var serialized = JsonConvert.SerializeObject(this);
            return $"UpdatePlayerProfileCommand: {serialized}";
        }
    }

    public class UpdatePlayerProfileCommandValidator : AbstractValidator<UpdatePlayerProfileCommand>
    {
        public UpdatePlayerProfileCommandValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            // NotNull comes before the nested validator, so a null profile yields a not-null error
            // rather than running the profile rules.
            RuleFor(x => x.PlayerProfile).NotNull().SetValidator(new UpdatePlayerProfileValidator());
        }
    }
}
