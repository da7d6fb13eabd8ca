/*
 * Holds a snapshot of one media plan row tagged with its API user, together with a comparer that
 * treats two rows as equal only when all five fields match. A change in Stamp alone therefore
 * already makes two rows differ.
 */
using CommonUtils.Models;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.ApiModels.WebHooks;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    public struct MpMediaPlanRow : IBaseModel
    {
        public int Id { get; set; }
        public int Status { get; set; }
        public DateTime? LastPositionChangedTime { get; set; }
        public ulong Stamp { get; set; }
        public int ApiUserId { get; set; }

        /// <summary>
        /// A single shared comparer instance, usable wherever rows are compared by value.
        /// </summary>
        public static IEqualityComparer<MpMediaPlanRow> Comparer { get; } = new MpMediaPlanRowEqualityComparer();

        private sealed class MpMediaPlanRowEqualityComparer : IEqualityComparer<MpMediaPlanRow>
        {
            public bool Equals(MpMediaPlanRow x, MpMediaPlanRow y)
            {
                return x.Id == y.Id && x.Status == y.Status
                    && x.LastPositionChangedTime == y.LastPositionChangedTime
                    && x.Stamp == y.Stamp
                    && x.ApiUserId == y.ApiUserId;
            }

            /// <summary>
            /// Hashes the same five fields that Equals compares, so equal rows always hash alike.
            /// </summary>
            public int GetHashCode(MpMediaPlanRow obj)
            {
                return HashCode.Combine(obj.Id, obj.Status, obj.LastPositionChangedTime, obj.Stamp, obj.ApiUserId);
            }
        }

    }
}
