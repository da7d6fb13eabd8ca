using System.Collections.Generic;
using System.Linq;
using CommonUtils.Models;
using CommonUtils.Models.Helpers;
using MediaIntegration.Application.DtoModels.Mp;

namespace MediaIntegration.Application.DtoModels.ApiAdministration.Helpers
{
    public static class ApiUserCompareHelper
    {
        /// <summary>
        /// True when the user, its covenantee and that covenantee's USERS row, and every hook,
        /// schedule, category (with its ATTRIB_VALS row) and play block row have the same ids and
        /// stamps in both. Child rows are matched by id, whatever order they were read in.
        /// </summary>
        public static bool CompareStampExtended(ApiUserDto a, ApiUserDto b)
        {
            if (!a.DtoIsEqualTo(b)) return false;
            if (!CompareStampExtended(a.Covenantee, b.Covenantee)) return false;
            if (!CompareStampExtended(a.Covenantee?.User, b.Covenantee?.User)) return false;
            if (!CompareStampExtended(a.ApiUserHooks, b.ApiUserHooks)) return false;
            if (!CompareStampExtended(a.ApiUserSchedules, b.ApiUserSchedules)) return false;
            if (!CompareStampExtended(a.ApiUserPlayBlocks, b.ApiUserPlayBlocks)) return false;
            if (!CompareStampExtended(a.ApiUserToCategories, b.ApiUserToCategories)) return false;
            return CompareStampExtended(
                a.ApiUserToCategories.Select(x => x.Category).Where(x => x != null),
                b.ApiUserToCategories.Select(x => x.Category).Where(x => x != null));
        }

        static bool CompareStampExtended<T>(T a, T b) where T : BaseTrackableDtoModel
        {
            if (a == null || b == null) return a == b;
            return a.DtoIsEqualTo(b);
        }

        static bool CompareStampExtended<T>(IEnumerable<T> a, IEnumerable<T> b) where T : BaseTrackableDtoModel
        {
            return a.OrderBy(x => x.Id).ToList().DtoListAreEqualTo(b.OrderBy(x => x.Id).ToList());
        }
    }
}
