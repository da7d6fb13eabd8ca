/*
 * A phonogram category with its phonogram links and API users. The constructor starts both
 * collections empty, so a new instance never holds null collections.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CommonUtils.Models;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Domain.D2Models.Enums;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class PhCategoryDto : BaseTrackableDtoModel
    {
        public string Name { get; set; }
        
        public MediaType Type { get; set; }
        
        #region Navigation properties
        /// <summary>
        /// PhCategoryCompareHelper pairs links by these keys, so equal links under different keys
        /// make categories unequal.
        /// </summary>
        public virtual ConcurrentDictionary<int, PhToCategoryDto> PhToCategories { get; set; }
        public virtual  ICollection<ApiUserDto> ApiUsers { get; set; }
        #endregion

        public PhCategoryDto()
        {
            PhToCategories = new ConcurrentDictionary<int, PhToCategoryDto>();
            ApiUsers = new HashSet<ApiUserDto>();
        }
    }
}
