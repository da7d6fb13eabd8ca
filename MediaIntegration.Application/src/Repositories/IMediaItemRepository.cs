/*
 * Creates, reads, updates and deletes Ph records for an API client, with or without uploaded file
 * content.
 */
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using MediaIntegration.Application.DtoModels.Mp;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Repositories
{
    public interface IMediaItemRepository
    {
        /// <summary>
        /// check_unique_name turns the check for unique names on or off for this call.
        /// </summary>
        Task<PhDto> CreatePhWithContentAsync(int api_client_id, PhDto ph_dto, IFormFile form_file, bool check_unique_name);
        Task<PhDto> CreatePhWithoutContentAsync(int api_client_id, PhonogramDto request_dto, bool check_unique_name);
        /// <summary>
        /// The optional SqlConnection and DbTransaction both default to null, so callers that run
        /// this read outside a transaction can leave them out.
        /// </summary>
        Task<IEnumerable<PhDto>> ReadPhAsync(int api_client_id,
            SqlConnection connection = null,
            DbTransaction transaction = null);
        Task<PhDto> UpdatePhAsync(int api_client_id, PhDto ph_dto, bool check_unique_name);
        Task<PhDto> UpdatePhWithContentAsync(int api_client_id, PhDto ph_dto, IFormFile form_file, bool check_unique_name);

        Task<bool> DeletePhAsync(int api_client_id, int id);

        /// <summary>
        /// Uploads file content for an existing record, found by its id, and returns the updated
        /// DTO.
        /// </summary>
        Task<PhDto> UploadMediaItemContentAsync(int api_client_id, int id, IFormFile form_file);
    }
}
