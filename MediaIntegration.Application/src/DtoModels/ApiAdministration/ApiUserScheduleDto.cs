using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// Grants a schedule to an API user; plans on that schedule are priced by TariffScaleId.
    /// </summary>
    public class ApiUserScheduleDto : BaseTrackableDtoModel
    {
        public int ApiUserId { get; set; }

        public int ScheduleId { get; set; }

        public int TariffScaleId { get; set; }
    }
}
