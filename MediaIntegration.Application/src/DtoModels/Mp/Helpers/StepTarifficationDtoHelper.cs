/*
 * Checks whether a call duration in seconds falls within a tariff step's duration range.
 */
using System;

namespace MediaIntegration.Application.DtoModels.Mp.Helpers
{
    public static class StepTarifficationDtoHelper
    {
        public static bool IsBorder(this StepTarifficationDto dto, int ph_duration_sec)
        {
            // The range is half-open: with MinDuration 60 and MaxDuration 120, 60 matches but 120
            // does not. A MaxDuration of Int16.MaxValue (32767) matches any duration from
            // MinDuration upward.
            return dto.MinDuration <= ph_duration_sec && (ph_duration_sec < dto.MaxDuration || dto.MaxDuration == Int16.MaxValue);
        }
    }
}
