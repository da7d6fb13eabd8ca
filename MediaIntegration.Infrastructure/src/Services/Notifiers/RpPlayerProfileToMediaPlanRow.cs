/*
 * Defines the row type for links between player profiles and media plans. Its equality comparer
 * treats two rows as equal only when all five fields match.
 */
using CommonUtils.Extensions;
using CommonUtils.Helpers;
using CommonUtils.Helpers.Collections;
using CommonUtils.Models;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams.Common;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediatR;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    public struct RpPlayerProfileToMediaPlanRow : IBaseModel
    {
        /// <summary>
        /// A new comparer instance is built on every read of this property.
        /// </summary>
        public static IEqualityComparer<RpPlayerProfileToMediaPlanRow> Comparer { get => new RpPlayerToMediaPlanRowEqualityComparer(); }

        public int Id { get; set; }

        public int PlayerProfileId { get; set; }

        public int MediaPlanId { get; set; }

        /// <summary>
        /// Private, so only the nested comparer reads it, in both Equals and GetHashCode.
        /// </summary>
        private ulong Stamp { get; set; }

        public int ApiUserId { get; set; }

        private sealed class RpPlayerToMediaPlanRowEqualityComparer : IEqualityComparer<RpPlayerProfileToMediaPlanRow>
        {
            public bool Equals(RpPlayerProfileToMediaPlanRow x, RpPlayerProfileToMediaPlanRow y)
            {
                // Two rows differing only in Stamp count as unequal, so a stamp change alone marks
                // the row as changed.
                return x.Id == y.Id && x.PlayerProfileId == y.PlayerProfileId && x.MediaPlanId == y.MediaPlanId && x.Stamp == y.Stamp && x.ApiUserId == y.ApiUserId;
            }

            public int GetHashCode(RpPlayerProfileToMediaPlanRow obj)
            {
                // Hashes the same fields that Equals checks, so rows that compare equal also hash
                // equally.
                return HashCode.Combine(obj.Id, obj.PlayerProfileId, obj.MediaPlanId, obj.Stamp, obj.ApiUserId);
            }
        }
    }
}
