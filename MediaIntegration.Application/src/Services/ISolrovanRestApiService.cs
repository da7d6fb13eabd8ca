using AspNetCoreUtils.CustomActionResult;
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Services
{
    /// <summary>
    /// Клиент бэкенда Solrovan Rest Api
    /// </summary>
    public interface ISolrovanRestApiService
    {
        /// <summary>
        /// Создать фонограмму без контента
        /// </summary>
        Task<PhonogramDto> CreatePhonogramWithoutContent(CreatePhonogramWithoutContentRequest request_model);

        /// <summary>
        /// Создать фонограмму с контентом
        /// </summary>
        Task<PhonogramDto> CreatePhonogramWithContent(CreatePhonogramWithContentRequest request_model);

        /// <summary>
        /// Получить запрос на скачивание контента
        /// </summary>
        Task<FileStreamWithLengthResult> DownloadContent(DownloadContentRequest request_model);

        /// <summary>
        /// Загрузить контент
        /// </summary>
        Task<PhonogramDto> UploadContent(UploadContentRequest request_model);

        /// <summary>
        /// Получить лицензионный ключ
        /// </summary>
        Task<LicenseKey> GetLicenseKey();

        /// <summary>
        /// Выполнить действие с категорией фонограмм
        /// </summary>
        Task<bool> PhCategoryAction(PhCategoryActionRequest request_model);

        /// <summary>
        /// Получить информацию о блоках дня, привязанных к проигрывателю
        /// </summary>
        Task<IEnumerable<RemotePlayerBlockInfo>> GetScheduleSliceByPlayerAsync(
            ScheduleSliceByPlayerRequest request_model);

        /// <summary>
        /// Получить информацию о блоках дня, привязанных к профилю проигрывателей
        /// </summary>
        Task<IEnumerable<RemotePlayerBlockInfo>> GetScheduleSliceByPlayerProfileAsync(
            ScheduleSliceByPlayerProfileRequest request_model);
    }
}
