/*
 * Checks that a player profile of any subtype has a name, and that its optional root path, if
 * given, is a delimiter-separated list of distinct integers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using MediaIntegration.Domain.ApiModels.Configs;
using MediaIntegration.Domain.ApiModels.RemotePlayers;

namespace MediaIntegration.Application.UseCases.PlayerProfiles
{
    public class CreatePlayerProfileValidator<T> : AbstractValidator<T>
        where T: BasePlayerProfile
    {
        public CreatePlayerProfileValidator()
        {
            RuleFor(x => x.Name).NotEmpty();
            RuleFor(x => x.PathToRootId)
               .Must(x => CheckPathToRootId(x, out var ids))
               .WithMessage(x => "Invalid PathToRootId");
        }
        
        protected static bool CheckPathToRootId(string root_path, out List<int> ids)
        {
            ids = new List<int>();
            if(string.IsNullOrEmpty(root_path))
                return true;

            var path_ids = root_path.Split(IntegrationApiConfig.PLAYER_PROFILE_PATH_TO_ROOT_ID_DELIMITER);
            try
            {
                // int.Parse throws on any empty, non-numeric or out-of-range piece, such as one
                // left by a doubled or trailing delimiter, and the catch turns that into false.
                ids.AddRange(path_ids.Select(int.Parse));
            }
            catch
            {
                return false;
            }
            // This holds the distinct ids, so a count mismatch means at least
            // one repeat.
            var distinct_ids = ids.Distinct().ToList();
            // Example: pieces 3, 7, 3 give three ids but only two distinct ones, so the result is
            // false; pieces 3, 7 give true.
            return (ids.Count == distinct_ids.Count);
        }
    }
}
