/*
 * Implements media-item reads and writes for an API client by resolving the client from a user
 * cache, narrowing to the categories that client may use, and handing the actual change to the
 * category cache. Every public method starts with the same lookup of the API user by id and throws
 * a PublicBusinessException when it is absent. All writes except delete also require a Covenantee
 * with a User, whose mapped AuthRequest goes to the cache call. GetPhCategoriesAsync chooses the
 * category set from the user type, and the update, upload and delete paths first confirm that the
 * item belongs to one of those categories.
 */
using AutoMapper;
using CommonUtils.Exceptions;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Domain.D2Models.Enums;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Administrations;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class MediaItemCacheRepository : IMediaItemRepository
    {
        /// <summary>
        /// Source of the API user record, including its type, its category links and its
        /// Covenantee; it is looked up once per call.
        /// </summary>
        private readonly ApiUserExpandedCache _apiUserCache;
        /// <summary>
        /// Loads categories with their linked items and performs every item write; this class only
        /// chooses which categories to pass to it.
        /// </summary>
        private readonly PhCategoryIncludePhCache _categoryCache;
        /// <summary>
        /// Used only to turn the Covenantee's User into the AuthRequest that the write calls need.
        /// </summary>
        private readonly IMapper _mapper;

        public MediaItemCacheRepository(
            ApiUserExpandedCache api_user_cache,
            PhCategoryIncludePhCache category_cache,
            IMapper mapper
        )
        {
            _apiUserCache = api_user_cache;
            _categoryCache = category_cache;
            _mapper = mapper;
        }
        /// <summary>
        /// The only method that accepts a connection and transaction; both flow into the user
        /// lookup and the category read, so they can run inside the caller's transaction. It does
        /// not require a Covenantee.
        /// </summary>
        public async Task<IEnumerable<PhDto>> ReadPhAsync(int api_client_id, SqlConnection connection = null, DbTransaction transaction = null)
        {
            var api_user_dto =
                await _apiUserCache.GetAsync(api_client_id, connection, transaction);
            if (api_user_dto == null)
                throw new PublicBusinessException($"Api User with id: {api_client_id} not found");

            var user_categories = await GetPhCategoriesAsync(api_user_dto, connection, transaction);
            // Flattens each category's link collection to its items. The query is deferred, so it
            // runs when the caller enumerates it, and an item linked to two of the user's
            // categories comes out once per link.
            var media_items = user_categories
                .Select(x => x.PhToCategories)
                .SelectMany(x => x.Values)
                .Select(x => x.Ph);
            return media_items;
        }

        public async Task<bool> DeletePhAsync(int api_client_id, int id)
        {
            var api_user_dto =
                await _apiUserCache.GetAsync(api_client_id);
            if (api_user_dto == null)
                throw new PublicBusinessException($"Api User with id={api_client_id} not found");

            var user_categories = await GetPhCategoriesAsync(api_user_dto);
            // Collects every user category that links the item, not just the first, so the cache
            // gets all links for the id; if there are none, the item is outside this client's
            // categories and the call throws with NotFound.
            var categories = user_categories
                .Where(category => category.PhToCategories.Any(x => x.Value.PhId == id))
                .ToList();
            if (categories.Count == 0)
                throw new PublicBusinessException(HttpStatusCode.NotFound, $"MediaItem with id={id} not found");

            return await _categoryCache.DeletePhAsync(categories, id);
        }

        /// <summary>
        /// Order matters: the name check runs before the existence check, so a name clash is
        /// reported as Conflict even when the id is not among the user's items.
        /// </summary>
        public async Task<PhDto> UpdatePhAsync(int api_client_id, PhDto ph_dto, bool check_unique_name)
        {
            var api_user_dto =
                await _apiUserCache.GetAsync(api_client_id);
            if (api_user_dto == null)
                throw new PublicBusinessException($"Api User with id={api_client_id} not found");

            if (api_user_dto.Covenantee == null)
                throw new PublicBusinessException($"Covenantee for Api User with id={api_user_dto.Id} not found");

            var user_dto = api_user_dto.Covenantee.User;
            if (user_dto == null)
                throw new PublicBusinessException($"Solrovan User for Covenantee with id={api_user_dto.Covenantee.Id} not found");


            var user_categories = await GetPhCategoriesAsync(api_user_dto);
            if (check_unique_name && CheckUniqueName(user_categories, ph_dto.Name, ph_dto.Id))
                throw new PublicBusinessException(HttpStatusCode.Conflict, "MediaItem with Name='" + ph_dto.Name + "' already exists");

            // These categories are where the item currently lives, while db_category below is
            // picked by the incoming Type, so the cache receives both the current and the target
            // locations.
            var categories = user_categories
                .Where(category => category.PhToCategories.Any(x => x.Value.PhId == ph_dto.Id))
                .ToList();
            if (categories.Count == 0)
                throw new PublicBusinessException(HttpStatusCode.NotFound, $"MediaItem with id={ph_dto.Id} not found");


            var db_category = GetCategoryByType(user_categories, ph_dto.Type);
            var auth_request = _mapper.Map<AuthRequest>(user_dto);
            return await _categoryCache.UpdatePhWithoutContentAsync(auth_request, categories, db_category, ph_dto);
        }

        /// <summary>
        /// No existence check is made here. The target category comes from the incoming Type, and
        /// the uniqueness test compares against ph_dto.Id, so any existing item with the same name
        /// and a different id causes a Conflict.
        /// </summary>
        public async Task<PhDto> CreatePhWithoutContentAsync(int api_client_id, PhonogramDto ph_dto, bool check_unique_name)
        {
            var api_user_dto =
                await _apiUserCache.GetAsync(api_client_id);
            if (api_user_dto == null)
                throw new PublicBusinessException($"Api User with id={api_client_id} not found");

            if (api_user_dto.Covenantee == null)
                throw new PublicBusinessException($"Covenantee for Api User with id={api_user_dto.Id} not found");

            var user_dto = api_user_dto.Covenantee.User;
            if (user_dto == null)
                throw new PublicBusinessException($"Solrovan User for Covenantee with id={api_user_dto.Covenantee.Id} not found");


            var user_categories = await GetPhCategoriesAsync(api_user_dto);
            if (check_unique_name && CheckUniqueName(user_categories, ph_dto.Name, ph_dto.Id))
                throw new PublicBusinessException(HttpStatusCode.Conflict, "MediaItem with Name='" + ph_dto.Name + "' already exists");


            var db_category = GetCategoryByType(user_categories, ph_dto.Type);
            var auth_request = _mapper.Map<AuthRequest>(user_dto);
            return await _categoryCache.CreatePhWithoutContentAsync(auth_request, db_category, ph_dto);
        }

        /// <summary>
        /// Uploads content for an existing item: there is no name check and no Type-based category,
        /// only the categories that already link the item.
        /// </summary>
        public async Task<PhDto> UploadMediaItemContentAsync(int api_client_id, int id, IFormFile form_file)
        {
            var api_user_dto =
                await _apiUserCache.GetAsync(api_client_id);
            if (api_user_dto == null)
                throw new PublicBusinessException($"Api User with id={api_client_id} not found");

            if (api_user_dto.Covenantee == null)
                throw new PublicBusinessException($"Covenantee for Api User with id={api_user_dto.Id} not found");

            var user_dto = api_user_dto.Covenantee.User;
            if (user_dto == null)
                throw new PublicBusinessException($"Solrovan User for Covenantee with id={api_user_dto.Covenantee.Id} not found");


            var user_categories = await GetPhCategoriesAsync(api_user_dto);
            var categories = user_categories
                .Where(category => category.PhToCategories.Any(x => x.Value.PhId == id))
                .ToList();
            if (categories.Count == 0)
                throw new PublicBusinessException(HttpStatusCode.NotFound, $"MediaItem with id={id} not found");

            var auth_request = _mapper.Map<AuthRequest>(user_dto);
            return await _categoryCache.UploadPhContentAsync(auth_request, categories, id, form_file);
        }


        /// <summary>
        /// Same guards as CreatePhWithoutContentAsync, but the file is passed along so the item and
        /// its content are created in one cache call.
        /// </summary>
        public async Task<PhDto> CreatePhWithContentAsync(int api_client_id, PhDto ph_dto, IFormFile form_file, bool check_unique_name)
        {
            var api_user_dto =
                await _apiUserCache.GetAsync(api_client_id);
            if (api_user_dto == null)
                throw new PublicBusinessException($"Api User with id: {api_client_id} not found");

            if (api_user_dto.Covenantee == null)
                throw new PublicBusinessException($"Covenantee for Api User with id {api_user_dto.Id} not found");

            var user_dto = api_user_dto.Covenantee.User;
            if (user_dto == null)
                throw new PublicBusinessException($"Solrovan User for Covenantee with id {api_user_dto.Covenantee.Id} not found");


            var user_categories = await GetPhCategoriesAsync(api_user_dto);
            if (check_unique_name && CheckUniqueName(user_categories, ph_dto.Name, ph_dto.Id))
                throw new PublicBusinessException(HttpStatusCode.Conflict, "MediaItem with Name='" + ph_dto.Name + "' already exists");


            var db_category = GetCategoryByType(user_categories, ph_dto.Type);
            var auth_request = _mapper.Map<AuthRequest>(user_dto);
            return await _categoryCache.CreatePhWithContentAsync(auth_request, db_category, ph_dto, form_file);
        }

        /// <summary>
        /// Combines UpdatePhAsync's checks with a file; the current categories and the Type-derived
        /// target category both go to the cache together with the file.
        /// </summary>
        public async Task<PhDto> UpdatePhWithContentAsync(int api_client_id, PhDto ph_dto, IFormFile form_file, bool check_unique_name)
        {
            var api_user_dto =
                await _apiUserCache.GetAsync(api_client_id);
            if (api_user_dto == null)
                throw new PublicBusinessException($"Api User with id={api_client_id} not found");

            if (api_user_dto.Covenantee == null)
                throw new PublicBusinessException($"Covenantee for Api User with id={api_user_dto.Id} not found");

            var user_dto = api_user_dto.Covenantee.User;
            if (user_dto == null)
                throw new PublicBusinessException($"Solrovan User for Covenantee with id={api_user_dto.Covenantee.Id} not found");


            var user_categories = await GetPhCategoriesAsync(api_user_dto);
            if (check_unique_name && CheckUniqueName(user_categories, ph_dto.Name, ph_dto.Id))
                throw new PublicBusinessException(HttpStatusCode.Conflict, "MediaItem with Name='" + ph_dto.Name + "' already exists");

            var categories = user_categories
                .Where(category => category.PhToCategories.Any(x => x.Value.PhId == ph_dto.Id))
                .ToList();
            if (categories.Count == 0)
                throw new PublicBusinessException(HttpStatusCode.NotFound, $"MediaItem with id={ph_dto.Id} not found");


            var db_category = GetCategoryByType(user_categories, ph_dto.Type);
            var auth_request = _mapper.Map<AuthRequest>(user_dto);
            return await _categoryCache.UpdatePhWithContentAsync(auth_request, categories, db_category, ph_dto, form_file);
        }

        /// <summary>
        /// Returns true when the name is already used by a different item in any of the given
        /// categories. Example: item 7 is named "Jingle"; a call with name "Jingle" and id 7
        /// returns false, while the same name with id 9 returns true. The string comparison is
        /// ordinal and case-sensitive.
        /// </summary>
        private static bool CheckUniqueName(IEnumerable<PhCategoryDto> categories, string name, int id)
        {
            return categories.Any(category => category.PhToCategories.Any(x => x.Value.Ph.Name == name && x.Value.Ph.Id != id));
        }

        /// <summary>
        /// Builds the list of category ids this API user may touch, then loads them in one cache
        /// read; the connection and transaction are forwarded unchanged.
        /// </summary>
        private async Task<List<PhCategoryDto>> GetPhCategoriesAsync(ApiUserDto api_user_dto, SqlConnection connection = null, DbTransaction transaction = null)
        {
            //---------------
            // Получить категории - для работы
            //---------------
            var category_ids = new List<int>();
            // A user type not listed here adds nothing, so the cache is asked for an empty id
            // list.
            switch (api_user_dto.Type)
            {
                case ApiUserType.MediaBox:
                    {
                        // MediaBox users are bound to exactly one category and must have it
                        // set.
                        var category_id = api_user_dto.PhCategoryId ?? throw new PublicBusinessException($"Category for Api User with id={api_user_dto.Id} not found");
                        category_ids.Add(category_id);
                        break;
                    }
                case ApiUserType.MelveNor:
                case ApiUserType.JalvoLin:
                    {
                        // These users may span several categories; the list may be empty.
                        var api_category_ids = api_user_dto.ApiUserToCategories.Select(x => x.CategoryId);
                        category_ids.AddRange(api_category_ids);
                        break;
                    }
            }

            // The order of the returned list decides which category GetCategoryByType picks when
            // two categories share a type.
            return await _categoryCache.GetAsync(category_ids, connection, transaction);
        }

        /// <summary>
        /// Chooses the write target among the user's categories by media type. When two categories
        /// have the same type, the first in list order wins, and no match throws before any write
        /// is attempted.
        /// </summary>
        private static PhCategoryDto GetCategoryByType(List<PhCategoryDto> categories, MediaType media_type)
        {
            var db_category = categories.FirstOrDefault(x => x.Type == media_type);
            if(db_category == null)
                throw new PublicBusinessException($"Category with type={media_type} not found");

            return db_category;
        }
    }
}
