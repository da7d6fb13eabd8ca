/*
 * Caches tariff scales together with their base costs and step tariffing values, loaded from the
 * database through a three-way left join. ReadByIds and ReadDbItemsAsync read full rows, while
 * CheckDbStateAsync reads a stamp-only projection of the same join for the cached ids and compares
 * it with the cached models to decide which ids to refresh and which to drop. Both reads go
 * through ReadFromDbAsync, which folds the join's rows back into one object per scale before
 * AutoMapper turns them into TariffScaleDto. The nested comparer orders step tariffing values by a
 * chosen field.
 */
using CommonUtils.Models.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MediaIntegration.Application.Configs;
using AutoMapper;
using System.Collections.Generic;
using DataUtils.Common.Sql;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Domain.D2Models.Enums;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using System.Data.Common;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs
{
    public class TariffScaleIncludeBaseCostCache 
        : BaseTrackableCache<TariffScaleDto>
    {
        public override string CacheName { get; } = nameof(TariffScaleIncludeBaseCostCache);

        /// <summary>
        /// Handed to the base constructor as the tables this cache depends on.
        /// </summary>
        private static readonly PelrodexTable[] DependentTables =
            { PelrodexTable.MpTariffScale, PelrodexTable.MpBaseCosts };

        public TariffScaleIncludeBaseCostCache(
            ApiServiceConfig config,
            IMapper mapper,
            IDbTableRowChangeChecker table_change_checker)
            : base(
                  config: config,
                  mapper: mapper,
                  table_change_checker: table_change_checker,
                  dependent_tables: DependentTables)
        {
        }

        public async Task<List<TariffScaleDto>> ReadByIds(
            IEnumerable<int> ids,
            SqlConnection ext_connection = null,
            DbTransaction ext_transaction = null)
        {
            // Passes the configured connection string and any caller-supplied connection and
            // transaction to the proxy, whose Instance and Transaction are used for the read; the
            // using disposes the proxy when the method ends.
            using var connection_proxy = new SqlConnectionProxy(
                Config.PelrodexConnectionString,
                ext_connection,
                ext_transaction);

            var read_items = await ReadDbItemsAsync(
                ids,
                connection_proxy.Instance,
                connection_proxy.Transaction);

            foreach (var item in read_items)
            {
                // Each item read goes into the temp cache through the base class, and the same
                // list is then returned to the caller.
                AddToTempCache(item);
            }

            return read_items;
        }

        protected override async Task<List<TariffScaleDto>> ReadDbItemsAsync(
            IEnumerable<int> ids,
            SqlConnection connection,
            DbTransaction transaction)
        {
            // The joins multiply rows: a scale with 2 base costs and 3 step values comes back as 6
            // rows, which ReadFromDbAsync collapses again, while a scale with neither still yields
            // one row whose joined parts are null.
            var query = @"
                SELECT *
                FROM mp_tariff_scales as ts
                         LEFT JOIN mp_base_costs as bc ON bc.tariff_scales_id = ts.id
                         LEFT JOIN mp_step_tariffing_values mstv on ts.id = mstv.tariff_scales_id
                WHERE ts.id IN @ids;";

            var dtos = await ReadFromDbAsync(connection, transaction,
                query, ids);

            // Interlocked keeps the base-class counter exact even when several reads run at once.
            System.Threading.Interlocked.Increment(ref TestReadDbItemsCount);
            return dtos.ToList();
        }

        protected override async Task<List<TariffScaleDto>> ReadDbStampOnlyItemsAsync(
            IEnumerable<int> ids,
            SqlConnection connection,
            DbTransaction transaction)
        {
            // Only the id and stamp columns of each joined table are selected, so the same
            // multi-mapping split yields lightweight models used purely for comparison in
            // CheckDbStateAsync.
            var query = @"
                SELECT ts.id, ts.stamp, bc.id, bc.stamp, mstv.id, mstv.stamp
                FROM mp_tariff_scales as ts
                         LEFT JOIN mp_base_costs as bc ON bc.tariff_scales_id = ts.id
                         LEFT JOIN mp_step_tariffing_values mstv on ts.id = mstv.tariff_scales_id
                WHERE ts.id IN @ids;";

            var dtos = await ReadFromDbAsync(
                connection, 
                transaction,
                query, ids);

            System.Threading.Interlocked.Increment(ref TestReadDbStampCount);
            return dtos.ToList();
        }

        protected override async Task<(List<int> ids_to_refresh, List<int> ids_to_delete)> CheckDbStateAsync(
            IReadOnlyDictionary<int, CacheItem<TariffScaleDto>> cache,
            SqlConnection connection,
            DbTransaction transaction)
        {
            // Only ids already in the cache are queried, so scales added to the database since are
            // not discovered here.
            var db_state_dtos = await ReadDbStampOnlyItemsAsync(cache.Keys, connection, transaction);

            // ReadFromDbAsync already returns one DTO per scale id; the grouping builds a lookup
            // by id and keeps the first item on any duplicate.
            var db_stamp_state = db_state_dtos
                .GroupBy(dto => dto.Id)
                .ToDictionary(x => x.Key, x => x.First());

            var changed_ids = new List<int>();
            // checking changed objects
            foreach (var db_state_dto in db_stamp_state)
            {
                // A database id with no cache entry counts as changed, so it is refreshed.
                if (!cache.TryGetValue(db_state_dto.Key, out var cached_item))
                {
                    changed_ids.Add(db_state_dto.Key);
                    continue;
                }

                var cached_dto = cached_item.Model;
                var db_dto = db_state_dto.Value;

                // The checks run in order and stop at the first difference: the scale itself, then
                // its base cost list, then its step tariffing list; any one difference marks the
                // id for refresh.
                var scale_will_change = !BaseDtoModelHelper.DtoIsEqualTo(cached_dto, db_dto);
                if (scale_will_change)
                {
                    changed_ids.Add(db_state_dto.Key);
                    continue;
                }

                var base_costs_will_change = !BaseDtoModelHelper.DtoListAreEqualTo(cached_dto.MpBaseCosts, db_state_dto.Value.MpBaseCosts);
                if (base_costs_will_change)
                {
                    changed_ids.Add(db_state_dto.Key);
                    continue;
                }

                var step_tariffications_will_change = !BaseDtoModelHelper.DtoListAreEqualTo(cached_dto.StepTariffications, db_state_dto.Value.StepTariffications);
                if (step_tariffications_will_change)
                {
                    changed_ids.Add(db_state_dto.Key);
                }
            }

            // check removed objects
            var removed_ids = cache.Keys
                .Where(id => !db_stamp_state.ContainsKey(id))
                .ToList();

            // ids_to_delete holds cached ids that the stamp read did not return; for example, a
            // cache of {1, 2, 3} against a database holding only 1 and 3 gives [2].
            return (changed_ids, removed_ids);
        }

        private async Task<IEnumerable<TariffScaleDto>> ReadFromDbAsync(
            SqlConnection connection,
            DbTransaction transaction,
            string query,
            IEnumerable<int> ids)
        {
            // Dapper splits each row at the Id columns into a scale, a base cost and a step value;
            // with LEFT JOIN the last two arrive null when nothing matched, so each row's scale
            // gets at most one of each.
            var scales = await connection.QueryAsync<mp_tariff_scales, mp_base_costs, mp_step_tariffing_values, mp_tariff_scales>(
                query,
                (ts, bc, stv) =>
                {
                    if (bc != null)
                    {
                        ts.mp_base_costs.Add(bc);
                    }
                    if (stv != null)
                    {
                        ts.mp_step_tariffing_values.Add(stv);
                    }
                    return ts;
                },
                new
                {
                    ids = ids
                },
                transaction,
                true,
                "Id");

            // Rows of one scale are merged into the group's first scale object, with its child
            // lists rebuilt from every row of the group, so the 6 rows of the example above become
            // one scale with 2 base costs and 3 step values.
            var grouped_scales = scales
                .GroupBy(x => x.id)
                .Select(ts_grouping =>
                {
                    var scale = ts_grouping.First();
                    {
                        // Base costs are kept only for SpotShowType.All, deduplicated by id
                        // because the step join repeats each one, and ordered by id.
                        scale.mp_base_costs = ts_grouping
                            .Select(x => x.mp_base_costs.FirstOrDefault())
                            .Where(x => x != null && x.show_type == SpotShowType.All)
                            .GroupBy(x => x.id)
                            .Select(gr => gr.First())
                            .OrderBy(x => x.id)
                            .ToList();
                    }
                    {
                        // Each step value repeats once per matching base-cost row, so the values
                        // are deduplicated by id before being sorted by min_spot_duration.
                        var stv_list = ts_grouping
                            .SelectMany(x => x.mp_step_tariffing_values)
                            .Where(x => x != null)
                            .GroupBy(x => x.id)
                            .Select(x => x.First())
                            .ToList();
                        stv_list.Sort(new StepTariffingItemComparer(
                            StepTariffingItemComparer.SortType.ByMinDuration));

                        scale.mp_step_tariffing_values = stv_list;
                    }

                    return scale;
                })
                .OrderBy(x => x.id);

            return Mapper.Map<IEnumerable<TariffScaleDto>>(grouped_scales);
        }


        /// <summary>
        /// Orders step tariffing rows by the field chosen at construction; ReadFromDbAsync uses
        /// only ByMinDuration.
        /// </summary>
        public class StepTariffingItemComparer : IComparer<mp_step_tariffing_values>
        {
            public StepTariffingItemComparer(
                SortType sortType)
            {
                CurrentSortType = sortType;
            }

            public enum SortType
            {
                ById,
                ByScaleId,
                ByMinDuration,
                ByMaxDuration,
                ByRatio
            }

            private SortType CurrentSortType;

            public int Compare(mp_step_tariffing_values object1, mp_step_tariffing_values object2)
            {
                // A null on either side compares as equal to anything.
                if (object1 == null || object2 == null)
                {
                    return 0;
                }

                switch (CurrentSortType)
                {
                    case SortType.ById: 
                        return object1.id >= object2.id ? 1 : -1;

                    case SortType.ByScaleId:
                        return object1.tariff_scales_id >= object2.tariff_scales_id ? 1 : -1;

                    case SortType.ByMinDuration:
                    {
                        var object1_duration = object1.min_spot_duration ?? default(int?);
                        var object2_duration = object2.min_spot_duration ?? default(int?);

                        // When either duration is null, the lifted < comparison is false, so 1 is
                        // returned; equal durations also give 1.
                        return object1_duration < object2_duration ? -1 : 1;
                    }
                    case SortType.ByMaxDuration:
                    {
                        var object1_duration = object1.max_spot_duration ?? default(int?);
                        var object2_duration = object2.max_spot_duration ?? default(int?);

                        return object1_duration < object2_duration ? -1 : 1;
                    }
                    case SortType.ByRatio:
                    {
                        var object1_ratio = object1.ratio ?? default(decimal?);
                        var object2_ratio = object2.ratio ?? default(decimal?);

                        return object1_ratio < object2_ratio ? -1 : 1;
                    }

                    default:
                        return 0;
                }
            }
        }
    }
}
