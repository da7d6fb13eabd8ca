using CommonUtils.Models;
using MediaIntegration.Application.DtoModels.Mp;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// Grants a media item category to an API user.
    /// </summary>
    public class ApiUserToCategoryDto : BaseTrackableDtoModel
    {
        public int ApiUserId { get; set; }

        public int CategoryId { get; set; }

        public virtual PhCategoryDto Category { get; set; }
    }
}
