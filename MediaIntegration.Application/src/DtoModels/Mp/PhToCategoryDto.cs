/*
 * Links one phonogram to one category by id and navigation; PhCategoryCompareHelper compares the
 * link and then its Ph.
 */
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class PhToCategoryDto : BaseTrackableDtoModel
    {
        public int PhId { get; set; }
        
        #region Navigation properties
        public virtual PhDto Ph { get; set; }
        public int PhCategoryId { get; set; }
        public virtual PhCategoryDto PhCategory { get; set; }
        #endregion
    }
}
