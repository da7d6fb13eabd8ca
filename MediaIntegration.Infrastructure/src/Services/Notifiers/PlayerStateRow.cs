/*
 * PlayerStateRow models a record with Id, ApiUserId, PlayerId, LastSync and a private Stamp, and
 * supplies an equality comparer for comparing snapshots of such records.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using CommonUtils.Helpers.Collections;
using CommonUtils.Extensions;
using CommonUtils.Models;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediaIntegration.Infrastructure.Services.Notifiers;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    public struct PlayerStateRow : IBaseModel
    {
        public int Id { get; set; }
        public int ApiUserId { get; set; }
        public int PlayerId { get; set; }
        public DateTime? LastSync { get; set; }
        /// <summary>
        /// Private, but still compared and hashed, so rows that match in every public field still
        /// differ when only their stamps differ.
        /// </summary>
        ulong Stamp { get; set; }

        public static IEqualityComparer<PlayerStateRow> Comparer { get; } = new PlayerStateRowEqualityComparer();

        sealed class PlayerStateRowEqualityComparer : IEqualityComparer<PlayerStateRow>
        {
            /// <summary>
            /// Every field takes part. LastSync compares as a nullable DateTime, so two nulls are
            /// equal and a null never equals a set time. GetHashCode combines the same five fields,
            /// so equal rows hash alike.
            /// </summary>
            public bool Equals(PlayerStateRow x, PlayerStateRow y) => x.Id == y.Id &&
                                                            x.ApiUserId == y.ApiUserId &&
                                                            x.Stamp == y.Stamp &&
                                                            x.PlayerId == y.PlayerId &&
                                                            x.LastSync == y.LastSync;

            public int GetHashCode(PlayerStateRow obj) => HashCode.Combine(obj.Id, obj.Stamp, obj.ApiUserId, obj.PlayerId, obj.LastSync);
        }
    }
}
