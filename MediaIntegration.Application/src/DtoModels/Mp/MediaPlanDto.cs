/*
 * Holds a covenantee's media plan: the user, tariff scales, schedule and network ids, its status,
 * mode and payment way, its date range and timestamps, and child lists of positions, phonograms
 * and used discounts.
 */
using System;
using System.Collections.Generic;
using CommonUtils.Models;
using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public sealed class MediaPlanDto : BaseTrackableDtoModel
    {
        /// <summary>
        /// Gives each child list an empty List, so callers can add to them without checking for
        /// null first.
        /// </summary>
        public MediaPlanDto()
        {
            MpPositions = new List<MpPositionDto>();
            MpPhonograms = new List<MpPhonogramDto>();
            UsedDiscounts = new List<MpUsedDiscountDto>();
        }

        public int UserId { get; set; }

        public int CovenanteeId { get; set; }

        public int TariffScalesId { get; set; }

        public int ScheduleId { get; set; }

        public int NetworkId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public MediaPlanStatus Status { get; set; }

        public int Mode { get; set; }

        public short PaymentWay { get; set; }

        public DateTime BeginDate { get; set; }

        public DateTime EndDate { get; set; }

        public DateTime ModifyDate { get; set; }

        public DateTime CreationDate { get; set; }

        public DateTime? LastPositionChangedTime { get; set; }

        public int ForceSimplifiedStateCheckMode { get; set; }

        public bool IgnoreByMediaPlaner { get; set; }

        public IList<MpPositionDto> MpPositions { get; set; }

        public IList<MpPhonogramDto> MpPhonograms { get; set; }

        public IList<MpUsedDiscountDto> UsedDiscounts { get; set; }
    }
}
