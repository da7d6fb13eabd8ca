using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// Grants a play block to an API user; only such blocks are open to it under
    /// AllowedBlocks.OnlyExplicitly.
    /// </summary>
    public class ApiUserPlayBlockDto : BaseTrackableDtoModel
    {
        public int ApiUserId { get; set; }

        public int PlayBlockId { get; set; }

        public virtual ApiUserDto ApiUser { get; set; }
    }
}
