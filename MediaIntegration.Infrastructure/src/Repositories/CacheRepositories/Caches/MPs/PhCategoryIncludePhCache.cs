/*
 * Caches media item categories by id with their linked PH items, and wraps each change to an item.
 * Calls to the content server go through ISolrovanRestApiService, and direct updates go to the PH
 * and PH_TO_ATTRVALS tables. ReloadCategoriesAsync then reads the touched categories again and
 * adds them to the temp cache. FindPh picks the changed item out of that reload, so each public
 * method returns the item as the database now holds it, or null. Full and stamp-only reads share
 * one Dapper multi-map that folds the joined rows into one category each.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.DtoModels.Mp.Helpers;
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using MediaIntegration.Application.Services;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs
{
    /// <summary>
    /// Media item categories with their media items (deleted and archived items left out).
    /// Items are created, uploaded and moved between categories by the content server; names,
    /// types and durations are written, and items taken out of categories, in the database. After
    /// each change the categories concerned are read again.
    /// </summary>
    public class PhCategoryIncludePhCache : BaseTrackableCache<PhCategoryDto>
    {
        private static readonly PelrodexTable[] DependentTables =
        {
            PelrodexTable.AttributeValues,
            PelrodexTable.PhToAttributeValues,
            PelrodexTable.Ph
        };

        private readonly ISolrovanRestApiService _solrovanRestApiService;

        public override string CacheName { get; } = nameof(PhCategoryIncludePhCache);

        public PhCategoryIncludePhCache(ApiServiceConfig config, IMapper mapper, IDbTableRowChangeChecker table_change_checker,
            ISolrovanRestApiService solrovan_rest_api_service)
            : base(config, mapper, table_change_checker, DependentTables)
        {
            _solrovanRestApiService = solrovan_rest_api_service;
        }

        public async Task<PhDto> CreatePhWithoutContentAsync(AuthRequest auth_request, PhCategoryDto db_category, PhonogramDto phonogram_dto)
        {
            // Only created_ph.Id is used from the reply; the returned item comes from the reloaded
            // category, so it is null if the reload does not show it.
            var created_ph = await _solrovanRestApiService.CreatePhonogramWithoutContent(new CreatePhonogramWithoutContentRequest
            {
                AuthRequest = auth_request,
                CategoryId = db_category.Id,
                Phonogram = phonogram_dto
            });

            return FindPh(await ReloadCategoriesAsync(new[] { db_category.Id }), created_ph.Id);
        }

        public async Task<PhDto> CreatePhWithContentAsync(AuthRequest auth_request, PhCategoryDto db_category, PhDto ph_dto, IFormFile form_file)
        {
            var created_ph = await _solrovanRestApiService.CreatePhonogramWithContent(new CreatePhonogramWithContentRequest
            {
                AuthRequest = auth_request,
                CategoryId = db_category.Id,
                FormFile = form_file
            });

            // The duration is the content's own.
            ph_dto.Id = created_ph.Id;
            ph_dto.Duration = created_ph.Duration;
            // UpdatePhDbAsync writes Name, Type, Duration and ModifyDate from ph_dto, so the
            // caller's name and type replace whatever the content server stored for the new item.
            await UpdatePhDbAsync(ph_dto);

            return FindPh(await ReloadCategoriesAsync(new[] { db_category.Id }), created_ph.Id);
        }

        public async Task<PhDto> UpdatePhWithoutContentAsync(AuthRequest auth_request, List<PhCategoryDto> categories, PhCategoryDto db_category, PhDto ph_dto)
        {
            // The reload covers the old categories and db_category together, so whichever now
            // holds the item returns it. Distinct in ReloadCategoriesAsync drops db_category when
            // it is already among them.
            await UpdatePhDbAsync(ph_dto);
            await MoveToCategoryAsync(auth_request, categories, db_category, ph_dto.Id);

            return FindPh(await ReloadCategoriesAsync(categories.Select(x => x.Id).Append(db_category.Id)), ph_dto.Id);
        }

        public async Task<PhDto> UpdatePhWithContentAsync(AuthRequest auth_request, List<PhCategoryDto> categories, PhCategoryDto db_category, PhDto ph_dto, IFormFile form_file)
        {
            var uploaded_ph = await _solrovanRestApiService.UploadContent(new UploadContentRequest
            {
                AuthRequest = auth_request,
                Id = ph_dto.Id,
                FormFile = form_file
            });

            // The duration measured from the uploaded content overrides the one in ph_dto.
            ph_dto.Duration = uploaded_ph.Duration;
            await UpdatePhDbAsync(ph_dto);
            await MoveToCategoryAsync(auth_request, categories, db_category, ph_dto.Id);

            return FindPh(await ReloadCategoriesAsync(categories.Select(x => x.Id).Append(db_category.Id)), ph_dto.Id);
        }

        public async Task<PhDto> UploadPhContentAsync(AuthRequest auth_request, List<PhCategoryDto> categories, int id, IFormFile form_file)
        {
            await _solrovanRestApiService.UploadContent(new UploadContentRequest
            {
                AuthRequest = auth_request,
                Id = id,
                FormFile = form_file
            });

            // Only the content changes here, so only the item's current categories are read again,
            // and Name, Type and Duration are not written to the database.
            return FindPh(await ReloadCategoriesAsync(categories.Select(x => x.Id)), id);
        }

        /// <summary>
        /// Takes the item out of the given categories; true when a link was removed.
        /// </summary>
        public async Task<bool> DeletePhAsync(List<PhCategoryDto> categories, int id)
        {
            // The list is materialized once, because it serves both as the IN parameter and as the
            // reload list.
            var category_ids = categories.Select(x => x.Id).ToList();
            int deleted;
            await using (var connection = new SqlConnection(Config.PelrodexConnectionString))
            {
                // Only link rows are removed and the PH row stays. ExecuteAsync returns the number
                // of rows deleted, so an item in two of the categories gives 2.
                deleted = await connection.ExecuteAsync(
                    "DELETE FROM PH_TO_ATTRVALS WHERE ph_id = @id AND attrval_id IN @category_ids;",
                    new { id, category_ids });
            }

            // The reload runs even when no link was deleted.
            await ReloadCategoriesAsync(category_ids);
            return deleted > 0;
        }

        private async Task UpdatePhDbAsync(PhDto ph_dto)
        {
            await using var connection = new SqlConnection(Config.PelrodexConnectionString);
            // ModifyDate is this process's local time, and Type is sent as its int value.
            await connection.ExecuteAsync(
                "UPDATE PH SET Name = @Name, Type = @Type, Duration = @Duration, ModifyDate = @ModifyDate WHERE id = @Id;",
                new { ph_dto.Name, Type = (int)ph_dto.Type, ph_dto.Duration, ModifyDate = DateTime.Now, ph_dto.Id });
        }

        /// <summary>
        /// An item whose type now belongs to another category is moved there.
        /// </summary>
        private async Task MoveToCategoryAsync(AuthRequest auth_request, List<PhCategoryDto> categories, PhCategoryDto db_category, int id)
        {
            // No call is made when db_category is already among the item's categories, even if the
            // item is also in others. Otherwise the server is asked to move the item.
            if (categories.Any(x => x.Id == db_category.Id))
                return;

            await _solrovanRestApiService.PhCategoryAction(new PhCategoryActionRequest
            {
                AuthRequest = auth_request,
                PhCategoryAction = new PhCategoryAction
                {
                    Action = ActionType.Move,
                    CategoryId = db_category.Id,
                    PhIds = new List<int> { id }
                }
            });
        }

        private async Task<List<PhCategoryDto>> ReloadCategoriesAsync(IEnumerable<int> category_ids)
        {
            await using var connection = new SqlConnection(Config.PelrodexConnectionString);
            // Distinct ensures a category named twice is read once, and the null transaction reads
            // outside any transaction. Every category read is added to the temp cache, including
            // ones that no longer hold the item.
            var db_categories = await ReadDbItemsAsync(category_ids.Distinct().ToList(), connection, null);
            foreach (var db_category in db_categories)
            {
                AddToTempCache(db_category);
            }

            return db_categories;
        }

        private static PhDto FindPh(IEnumerable<PhCategoryDto> categories, int id)
        {
            // All reloaded categories are searched and the first item with the id wins. A link
            // with a null Ph is passed over by the null-conditional, and the result is null when
            // nothing matches.
            return categories
                .SelectMany(x => x.PhToCategories.Values)
                .Select(x => x.Ph)
                .FirstOrDefault(x => x?.Id == id);
        }

        protected override Task<(List<int> ids_to_refresh, List<int> ids_to_delete)> CheckDbStateAsync(IReadOnlyDictionary<int, CacheItem<PhCategoryDto>> cache, SqlConnection connection, DbTransaction transaction)
        {
            return CheckDbStateAsync(cache, connection, transaction, PhCategoryCompareHelper.CompareStampExtended);
        }

        protected override async Task<List<PhCategoryDto>> ReadDbItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // LEFT JOINs keep a category with no links, or with only filtered links, as a single
            // row that ends up with an empty link list.
            var result = await ReadFromDbAsync(@"
                SELECT *
                FROM ATTRIB_VALS AS av
                    LEFT JOIN PH_TO_ATTRVALS AS pha ON pha.attrval_id = av.id
                    LEFT JOIN PH AS ph ON ph.id = pha.ph_id
                WHERE av.id IN @ids;", ids, connection, transaction);

            Interlocked.Increment(ref TestReadDbItemsCount);
            return result;
        }

        protected override async Task<List<PhCategoryDto>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // Deleted and Archive are selected here as well because ReadFromDbAsync filters on
            // them. Without them Dapper would leave both at zero, and deleted or archived items
            // would look present.
            var result = await ReadFromDbAsync(@"
                SELECT av.id, av.TmStamp, pha.id, pha.TmStamp, ph.id, ph.TmStamp, ph.Deleted, ph.Archive
                FROM ATTRIB_VALS AS av
                    LEFT JOIN PH_TO_ATTRVALS AS pha ON pha.attrval_id = av.id
                    LEFT JOIN PH AS ph ON ph.id = pha.ph_id
                WHERE av.id IN @ids;", ids, connection, transaction);

            Interlocked.Increment(ref TestReadDbStampCount);
            return result;
        }

        private async Task<List<PhCategoryDto>> ReadFromDbAsync(string query, IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // One row per link; a link whose item is gone, deleted or archived is left out.
            var rows = await connection.QueryAsync<ATTRIB_VALS, PH_TO_ATTRVALS, PH, ATTRIB_VALS>(query,
                (category, link, ph) =>
                {
                    // Dapper builds a new category object for each row, so a category comes back
                    // once per link and is merged below.
                    if (link != null && ph != null && ph.Deleted == 0 && ph.Archive == 0)
                    {
                        link.PH = ph;
                        category.PH_TO_ATTRVALS.Add(link);
                    }
                    return category;
                }, new { ids }, transaction);

            var categories = rows
                .GroupBy(x => x.id)
                .Select(grouping =>
                {
                    // The first row's object is kept, and its links are replaced by those of all
                    // rows, deduplicated and ordered by link id. For example, two rows holding
                    // links 7 and 3 give one category with links [3, 7].
                    var category = grouping.First();
                    category.PH_TO_ATTRVALS = grouping
                        .SelectMany(x => x.PH_TO_ATTRVALS)
                        .GroupBy(x => x.id)
                        .Select(x => x.First())
                        .OrderBy(x => x.id)
                        .ToList();
                    return category;
                })
                .OrderBy(x => x.id);

            // Categories are ordered by id before AutoMapper turns them into DTOs.
            return Mapper.Map<IEnumerable<PhCategoryDto>>(categories).ToList();
        }
    }
}
