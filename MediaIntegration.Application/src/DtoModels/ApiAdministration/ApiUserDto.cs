using System.Collections.Generic;
using MediaIntegration.Application.DtoModels.Mp;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// An API user with its settings (configJson), its covenantee, network and category, and the
    /// rows that grant it schedules, categories, play blocks and web hooks.
    /// </summary>
    public class ApiUserDto : ApiUserKeyInfoDto
    {
        public ApiUserConfig Config { get; set; }

        public int? CovenanteeId { get; set; }

        public int? NetworkId { get; set; }

        public int? PhCategoryId { get; set; }

        #region Navigation properties
        public virtual CovenanteeDto Covenantee { get; set; }
        public virtual NetworkDto Network { get; set; }
        public virtual PhCategoryDto PhCategory { get; set; }
        public virtual IList<ApiUserHookDto> ApiUserHooks { get; set; }
        public virtual IList<ApiUserScheduleDto> ApiUserSchedules { get; set; }
        public virtual IList<ApiUserToCategoryDto> ApiUserToCategories { get; set; }
        public virtual IList<ApiUserPlayBlockDto> ApiUserPlayBlocks { get; set; }
        #endregion

        public ApiUserDto()
        {
            ApiUserHooks = new List<ApiUserHookDto>();
            ApiUserSchedules = new List<ApiUserScheduleDto>();
            ApiUserToCategories = new List<ApiUserToCategoryDto>();
            ApiUserPlayBlocks = new List<ApiUserPlayBlockDto>();
        }
    }
}
