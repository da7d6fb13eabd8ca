/*
 * Deep equality of two phonogram categories. The categories, each pair of links and each pair of
 * linked phonograms must all pass BaseDtoModelHelper.DtoIsEqualTo, and both link dictionaries must
 * hold the same keys.
 */
using CommonUtils.Models.Helpers;

namespace MediaIntegration.Application.DtoModels.Mp.Helpers
{
    public static class PhCategoryCompareHelper
    {
        public static bool CompareStampExtended(PhCategoryDto a, PhCategoryDto b)
        {
            if (!BaseDtoModelHelper.DtoIsEqualTo(a, b)) return false;
            // Equal counts plus every key of a being found in b means the key sets match.
            if (a.PhToCategories.Count != b.PhToCategories.Count) return false;
            foreach (var a_key in a.PhToCategories.Keys)
            {
                if (!b.PhToCategories.TryGetValue(a_key, out var b_value)) return false;
                // Links are paired by dictionary key, not by position.
                if (!CompareStampExtended(a.PhToCategories[a_key], b_value)) return false;
            }
            return true;
        }
        
        static bool CompareStampExtended(PhToCategoryDto a, PhToCategoryDto b)
        {
            return BaseDtoModelHelper.DtoIsEqualTo(a, b) && CompareStampExtended(a.Ph, b.Ph);
        }
        
        static bool CompareStampExtended(PhDto a, PhDto b)
        {
            return BaseDtoModelHelper.DtoIsEqualTo(a, b);
        }
    }
}
