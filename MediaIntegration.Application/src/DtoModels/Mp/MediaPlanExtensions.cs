/*
 * Derives reservation values from a plan status, resolves a position's phonogram through its plan
 * number, and turns a plan's positions into Spot objects with computed costs. BuildMpSpots uses
 * the private plan-phonogram lookup and GetPhByMpPosId to link each position to its phonogram,
 * then prices it through MpPositionCostHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaIntegration.Application.DtoModels.Mp.Helpers;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public static class MediaPlanExtensions
    {
        /// <summary>
        /// Only a Reserved plan is reserved, starting at the current local time; any other status
        /// gives null.
        /// </summary>
        public static DateTime? GetReservedFrom(this MediaPlanStatus status)
        {
            return status == MediaPlanStatus.Reserved ? DateTime.Now : (DateTime?) null;
        }

        /// <summary>
        /// The interval passes through only while Reserved, matching GetReservedFrom.
        /// </summary>
        public static int? GetReservedHours(this MediaPlanStatus status, int? interval)
        {
            return status == MediaPlanStatus.Reserved ? interval : (int?) null;
        }
        
        /// <summary>
        /// Two steps: the position id gives a plan phonogram by PlanNumber, whose PhId gives the
        /// phonogram; null when either step finds nothing.
        /// </summary>
        public static PhDto? GetPhByMpPosId(this MediaPlanDto mp_dto, int mp_pos_id, IEnumerable<PhDto> phs)
        {
            var mp_ph = mp_dto.GetMpPhByMpPosId(mp_pos_id);
            if (mp_ph == null) return null;
            return phs.FirstOrDefault(x => x.Id == mp_ph.PhId);
        }
        
        /// <summary>
        /// An iterator, so spots are built only while being enumerated, and each enumeration
        /// computes them again. A null position list yields an empty sequence.
        /// </summary>
        public static IEnumerable<Spot> BuildMpSpots(this MediaPlanDto mp, TariffScaleDto tariff_scale, 
            ICollection<PhDto> phs, MpSettings mp_setting, DateTime min_time, DateTime max_time)
        {
            if (mp.MpPositions == null) yield break;
            var mp_positions = mp.MpPositions
                .OrderBy(x => x.Date)
                .ThenBy(x => x.Type)
                .ThenBy(x => x.Position);
            
            foreach (var position in mp_positions)
            {
                // The window includes min_time and excludes max_time.
                if (position.Date < min_time || position.Date >= max_time) continue;
                
                var mp_ph = mp.GetMpPhByMpPosId(position.Id);
                // This repeats the position and plan-phonogram lookup of the line above, and each
                // lookup scans the plan's lists in turn.
                var ph = mp.GetPhByMpPosId(position.Id, phs);
                decimal cost = default;
                // A position whose phonogram is not found gets cost zero and MediaItemId -1.
                if (ph != null)
                {
                    cost = MpPositionCostHelper.CalculatePositionCost(position, mp_ph, ph, mp.UsedDiscounts, tariff_scale, mp_setting);
                }
                
                var spot = new Spot
                {
                    Id = position.Id,
                    BlockId = position.BlockId,
                    MediaPlanId = mp.Id,
                    MediaItemId = ph?.Id ?? -1,
                    Cost = cost,
                    PlacementMethod = position.PlacementMethod,
                    SortPosition = position.SortPosition
                };

                yield return spot;
            }
        }

        /// <summary>
        /// Returns the first plan phonogram with the position's PlanNumber, so later ones with the
        /// same number are never used.
        /// </summary>
        private static MpPhonogramDto? GetMpPhByMpPosId(this MediaPlanDto mp_dto, int mp_pos_id)
        {
            var mp_pos = mp_dto.MpPositions.FirstOrDefault(x => x.Id == mp_pos_id);
            if (mp_pos == null) return null;
            return mp_dto.MpPhonograms.FirstOrDefault(x => x.PlanNumber == mp_pos.PlanNumber);
        }
    }
}
