/*
 * Requires a player to have a non-default id, a name that is not null, empty or whitespace, and a
 * sync period above zero.
 */
using FluentValidation;
using MediaIntegration.Domain.ApiModels.RemotePlayers;

namespace MediaIntegration.Application.UseCases.Players
{
    public class PlayerValidator : AbstractValidator<Player>
    {
        public PlayerValidator()
        {
            RuleFor(x => x.Id  ).NotEmpty();
            RuleFor(x => x.Name).NotEmpty();
            RuleFor(x => x.SyncPeriod).GreaterThan(0);
        }
    }
}
