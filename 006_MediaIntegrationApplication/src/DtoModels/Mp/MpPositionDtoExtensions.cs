using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public static class MpPositionDtoExtensions
    {
        /// <summary>
        /// Statuses ordered before Airing give version 0, Airing and any later status give 1, so
        /// this depends on the enum's numeric order.
        /// </summary>
        public static int GetVersion(MediaPlanStatus status)
        {
            return (int) status < (int) MediaPlanStatus.Airing ? 0 : 1;
        }
    }
}
