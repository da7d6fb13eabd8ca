using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public static class MpPositionDtoExtensions
    {
        /// <summary>
        /// Statuses ordered before Reserved give version 0, Reserved and any later status give 1, so
        /// this depends on the enum's numeric order.
        /// </summary>
        public static int GetVersion(this MediaPlanStatus status)
        {
            return (int) status < (int) MediaPlanStatus.Reserved ? 0 : 1;
        }
    }
}
