/*
 * Extends CreatePlayerProfileValidator for PlayerProfile with update rules. The profile Id must be
 * nonzero, and PathToRootId must pass CheckPathToRootId, leave out the profile's own Id and hold
 * only positive ids. For example, with Id 5, ids 1 and 3 pass, while 1 and 5 fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
// ReSharper disable all

// ReSharper disable once CheckNamespace
namespace MediaIntegration.Application.UseCases.PlayerProfiles
{
    //----------------------------
    // Validator
    public class UpdatePlayerProfileValidator : CreatePlayerProfileValidator<Domain.ApiModels.RemotePlayers.PlayerProfile>
    {
        public UpdatePlayerProfileValidator()
        {
            RuleFor(x => x.Id).NotEmpty();

            RuleFor(x => x.PathToRootId).Must((x, path) =>
            {
                if (CheckPathToRootId(path, out List<int> ids) && !ids.Contains(x.Id))
                {
                    return ids.All(id => id > 0);
                }

                return false;
            }).WithMessage($"Invalid PathToRootId");
        }
    }
}
