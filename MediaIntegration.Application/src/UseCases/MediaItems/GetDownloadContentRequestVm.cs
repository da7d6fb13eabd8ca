/*
 * Describes a request to download a media item's content, optionally limited by a range string,
 * with a FileStreamWithLengthResult as the expected result. The command holds the client id, the
 * item id and Range. The validator checks only the two ids.
 */
using AspNetCoreUtils.CustomActionResult;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.MediaItems
{
    /// <summary>
    /// Запрос на файла записи
    /// </summary>
    public class GetDownloadContentRequestCommand : IRequest<BusinessActionResult<FileStreamWithLengthResult>>
    {
        /// <summary>
        /// идентификатор API пользователя
        /// </summary>
        public int ApiClientId { get; }

        /// <summary>
        /// идентификтор записи
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// диапазон
        /// </summary>
        public string Range { get; }

        /// <summary>
        /// range is stored as given. No rule covers it, so null or an empty string is accepted by
        /// the validator.
        /// </summary>
        public GetDownloadContentRequestCommand(int api_client_id, int id, string range)
        {
            ApiClientId = api_client_id;
            Id = id;
            Range = range;
        }

        public override string ToString()
        {
            var log = JsonConvert.SerializeObject(this);
            return $"GetDownloadContentRequestCommand: {log}";
        }
    }

    public class GetDownloadContentRequestValidator : AbstractValidator<GetDownloadContentRequestCommand>
    {
        public GetDownloadContentRequestValidator()
        {
            // Each id fails only when it is 0, so a negative value passes.
            RuleFor(x => x.ApiClientId)
                .NotEmpty();

            RuleFor(x => x.Id)
                .NotEmpty();
        }
    }
}
