using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// What the key check needs of an API user: the key, the name and the user type.
    /// </summary>
    public class ApiUserKeyInfoDto : BaseTrackableDtoModel
    {
        public string ApiKey { get; set; }

        public string Name { get; set; }

        public ApiUserType Type { get; set; }
    }
}
