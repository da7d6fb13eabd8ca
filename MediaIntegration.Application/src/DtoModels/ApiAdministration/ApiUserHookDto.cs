using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// A web hook of an API user: the address events are posted to and its settings (configJson).
    /// </summary>
    public class ApiUserHookDto : BaseTrackableDtoModel
    {
        public int ApiUserId { get; set; }

        public string Url { get; set; }

        public ApiUserHookConfig Config { get; set; }
    }
}
