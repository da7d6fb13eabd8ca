/*
 * Holds a schedule's network id, its name, and the time it last changed.
 */
using System;
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels
{
    public class ScheduleDto : BaseTrackableDtoModel
    {
        public int NetworkId { get; set; }

        public string Name { get; set; }

        public DateTime? LastChanged { get; set; }
    }
}
