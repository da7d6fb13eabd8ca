/*
 * Runs around each MediatR request handler, logs failures and records how long the handler took.
 * NotImplementedException is logged and rethrown. Any other exception is logged and turned into a
 * new TResponse that carries the error, so the caller gets a failed result instead of an
 * exception. The catch clauses are tried from top to bottom, so a more specific exception type
 * must stay above a broader one.
 */
using CommonUtils;
using CommonUtils.Exceptions;
using MediatR;
using MediaIntegration.Application.Logger;
using MediaIntegration.Domain.Enums;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Behaviour
{
    public class MediatrRequestLoggingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
        where TRequest : MediatR.IRequest<TResponse>
        where TResponse : IBusinessActionResult, new()
    {
        private readonly ILogger<MediatrRequestLoggingBehavior<TRequest, TResponse>> _logger;

        public MediatrRequestLoggingBehavior(ILogger<MediatrRequestLoggingBehavior<TRequest, TResponse>> logger) => this._logger = logger;

        public async Task<TResponse> Handle(TRequest request, CancellationToken cancellation_token, RequestHandlerDelegate<TResponse> next)
        {
            var request_dump = string.Empty;
            var sw = Stopwatch.StartNew();

            try
            {
                // Awaiting here means that exceptions thrown later by an async handler still reach
                // the catch clauses below.
                return await next();
            }
            catch (NotImplementedException ex)
            {
                _logger.ApiLog(LoggingEvents.GenerateItems, ex);
                // NotImplementedException is the only type that leaves this method as an
                // exception, and it is logged before it is rethrown.
                throw;
            }
            catch (PublicBusinessException ex)
            {
                _logger.ApiLog(LoggingEvents.GenerateItems, ex);
                // This is the only branch that sets HasPublicErrorText.
                var result = new TResponse()
                {
                    StatusCode = ex.StatusCode,
                    Error = ex.Message,
                    HasPublicErrorText = true
                };
                return result;
            }
            catch (BusinessException ex)
            {
                _logger.ApiLog(LoggingEvents.GenerateItems, ex);
                var result = new TResponse
                {
                    StatusCode = ex.StatusCode,
                    Error = ex.Message
                };
                return result;
            }
            catch (Exception ex)
            {
                // ex.ToString() puts the exception type, message and stack trace into Error, and
                // StatusCode keeps its default value.
                _logger.ApiLog(LoggingEvents.GenerateItems, ex);
                var result = new TResponse()
                {
                    Error = ex.ToString()
                };
                return result;
            }
            finally
            {
                // The finally block runs on success, on every handled error and on the rethrow, so
                // each request gets a trace entry; a handler that takes 250 ms logs "Elapsed time:
                // 250 ms".
                sw.Stop();

                var log_msg = new StringBuilder()
                    .AppendLine("MediatR request")
                    .AppendLine($"Elapsed time: {sw.Elapsed.TotalMilliseconds} ms")
                    .AppendLine(request_dump)
                    .ToString();

                _logger.LogTrace(log_msg);
            }
        }
    }
}
