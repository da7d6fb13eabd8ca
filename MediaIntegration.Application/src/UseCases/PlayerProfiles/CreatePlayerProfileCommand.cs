/*
 * Carries a MediatR request to create a player profile: the API client id, the profile data and a
 * flag asking for a unique-name check. It also declares the rules a command must meet. The
 * command's ToString gives a label plus its JSON as readable text. The profile's own fields are
 * checked by the generic profile validator.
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
    public class CreatePlayerProfileCommand : IRequest<BusinessActionResult<PlayerProfile>>
    {
        public int               ApiClientId    { get; }
        public BasePlayerProfile PlayerProfile  { get; }
        public bool              CheckUniqueName { get; }

        public CreatePlayerProfileCommand(
            int               api_client_id,
            BasePlayerProfile player_profile,
            bool              check_unique_name)
        {
            ApiClientId     = api_client_id;
            PlayerProfile   = player_profile;
            CheckUniqueName = check_unique_name;
        }

        public override string ToString()
        {
            var serialized = JsonConvert.SerializeObject(this);
            return $"CreatePlayerProfileCommand: {serialized}";
        }
    }

    public class CreatePlayerProfileCommandValidator : AbstractValidator<CreatePlayerProfileCommand>
    {
        public CreatePlayerProfileCommandValidator()
        {
            // NotEmpty on an int rejects only the default 0, so negative client ids still pass.
            RuleFor(x => x.ApiClientId).NotEmpty();
            // NotNull comes before the nested validator, so a null profile reports a not-null
            // error instead of reaching the profile rules.
            RuleFor(x => x.PlayerProfile).NotNull().SetValidator(new CreatePlayerProfileValidator<BasePlayerProfile>());
        }
    }
}
