using AspNetCoreUtils.CustomActionResult;
using CommonUtils;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Services.Api
{
    /// <summary>
    /// Интерфейс, обеспечивающий функционал внешнего API Solrovan для 2D-интеграций
    /// </summary>
    public interface IIntegrationApi
    {
        /// <summary>
        /// Получить список доступных сеток вещания
        /// </summary>
        Task<BusinessActionResult<IEnumerable<NetworkInfo>>> GetNetworksAsync(int api_client_id);

        /// <summary>
        /// Получить список доступных расписаний
        /// </summary>
        Task<BusinessActionResult<IEnumerable<ScheduleInfo>>> GetSchedulesAsync(int api_client_id, int network_id);

        /// <summary>
        /// Получить информацию о трансляции фонограмм
        /// </summary>
        Task<BusinessActionResult<IEnumerable<PlayHistoryItem>>> GetPlayHistoryAsync(int api_client_id);

        /// <summary>
        /// Получить информацию о доступных блоках
        /// </summary>
        Task<BusinessActionResult<IEnumerable<BlockInfo>>> GetBlocksAsync(int api_client_id, int schedule_id, DateTime start_date, DateTime end_date);

        /// <summary>
        /// Получить информацию о доступных блоках с информацией об используемом времени
        /// </summary>
        Task<BusinessActionResult<IEnumerable<BlockInfo>>> GetBlocksWithUsedTimeAsync(int api_client_id, int schedule_id, DateTime start_date, DateTime end_date);

        /// <summary>
        /// Получить информацию о стоимости секунды эфира и щедулеров за определённый промежуток дней
        /// </summary>
        Task<BusinessActionResult<IEnumerable<DayCostInfo>>> GetDayCostInfosAsync(int api_client_id, int schedule_id, DateTime start_date, DateTime end_date);

        /// <summary>
        /// Создать фонограмму без контента
        /// </summary>
        Task<BusinessActionResult<MediaItemInfo>> CreateMediaItemWithoutContentAsync(int api_client_id, MediaItem media_item, bool check_unique_name);

        /// <summary>
        /// Создать фонограмму с контентом
        /// </summary>
        Task<BusinessActionResult<MediaItemInfo>> CreateMediaItemWithContentAsync(int api_client_id, MediaItem media_item, IFormFile form_file, bool check_unique_name);

        /// <summary>
        /// Получение фонограммы по ИД
        /// </summary>
        Task<BusinessActionResult<MediaItemInfo>> ReadMediaItemAsync(int api_client_id, int media_item_id);

        /// <summary>
        /// Чтение фонограмм
        /// </summary>
        Task<BusinessActionResult<PagingResult<MediaItemInfo>>> ReadMediaItemsAsync(int api_client_id, MediaItemsFilterParams filter_params);

        /// <summary>
        /// Чтение фонограмм
        /// </summary>
        Task<BusinessActionResult<IEnumerable<MediaItemInfo>>> ReadMediaItemsAsync(int api_client_id);

        /// <summary>
        /// Обновление фонограммы без контента
        /// </summary>
        Task<BusinessActionResult<MediaItemInfo>> UpdateMediaItemWithoutContentAsync(int api_client_id, MediaItem media_item, bool check_unique_name);

        /// <summary>
        /// Обновление фонограммы с контентом
        /// </summary>
        Task<BusinessActionResult<MediaItemInfo>> UpdateMediaItemWithContentAsync(int api_client_id, MediaItem media_item, IFormFile form_file, bool check_unique_name);

        /// <summary>
        /// Удаление фонограммы
        /// </summary>
        Task<BusinessActionResult> DeleteMediaItemAsync(int api_client_id, int media_item_id);

        /// <summary>
        /// Загрузка потокового аудио фонограммы, которая ещё не загружена или загружена не полностью
        /// </summary>
        Task<BusinessActionResult<MediaItemInfo>> UploadMediaItemContentAsync(int api_client_id, int media_item_id, IFormFile form_file);

        /// <summary>
        /// Получение запроса на скачивание контента фонограммы
        /// </summary>
        Task<BusinessActionResult<FileStreamWithLengthResult>> GetDownloadContentRequestAsync(int api_client_id, int media_item_id, string range);
    }
}
