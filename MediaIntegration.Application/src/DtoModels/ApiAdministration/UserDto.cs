using System.Collections.Generic;
using CommonUtils.Models;
using MediaIntegration.Application.DtoModels.Mp;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// A row of USERS; its login and password sign in to the content server on behalf of the
    /// covenantees it owns.
    /// </summary>
    public class UserDto : BaseTrackableDtoModel
    {
        public string Login { get; set; }

        public string Password { get; set; }

        public virtual ICollection<CovenanteeDto> Covenantees { get; set; }

        public UserDto()
        {
            Covenantees = new HashSet<CovenanteeDto>();
        }
    }
}
