/*
 * Delivers web hook notifications by HTTP POST through one consumer queue per API client id. A
 * client's queue is created on its first Post and is given a service-restarted notification as its
 * initial item. The handler looks up the client's first stored hook and sends the event as JSON
 * with the hook's custom headers. It logs the request and response at debug level and reports the
 * outcome as a bool. Disposing marks the sender disposed, disposes every queue and makes later
 * Post calls throw.
 */
using CommonUtils.ConcurrentCommon;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Application.Services;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Domain.Enums;
using MediaIntegration.Infrastructure.Helpers;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Services
{
    public sealed class WebHookSender : IWebHookSender, IDisposable
    {
        private readonly ILogger<WebHookSender> _logger;
        private readonly IApiUserHookRepository _hookRepository;
        private readonly IHttpClientFactory _clientFactory;
        private bool _disposed;

        /// <summary>
        /// Keyed by API client id. Entries are never removed; they are only disposed together in
        /// Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConsumerProcessQueue<WebHookNotification>> _notificationConsumerPool =
            new ConcurrentDictionary<int, ConsumerProcessQueue<WebHookNotification>>();

        public WebHookSender(ILogger<WebHookSender> logger, IHttpClientFactory client_factory, IApiUserHookRepository hook_repository)
        {
            _logger = logger;
            _clientFactory = client_factory;
            _hookRepository = hook_repository;
        }

        public void Post(WebHookNotification notification)
        {
            if (notification == null)
            {
                throw new ArgumentNullException(nameof(notification));
            }

            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(WebHookSender));
            }

            // Gets or creates the queue for this client id, so all notifications for one client go
            // to the same queue.
            var consumer = GetNotificationConsumer(notification.ApiClientId);
            consumer.Post(notification);
        }

        private async Task<bool> NotificationConsumerHandler(WebHookNotification item)
        {
            var existing_hooks = await _hookRepository.ReadAllUserApiHooksAsync(item.ApiClientId);
            var hook = existing_hooks.FirstOrDefault();
            // With no stored hook or no URL there is nothing to call, and the handler returns true
            // without sending anything.
            if (hook?.Url == null)
            {
                return true;
            }

            try
            {
                // Each notification gets a fresh client from the factory, with a 30 second timeout
                // and a JSON Accept header.
                var client = _clientFactory.CreateClient();
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                using var request = BuildHttpRequestMessage(item, hook, _logger);

                string response_result = string.Empty;
                try
                {
                    // Any 2xx status returns true. Other statuses return false, and so does any
                    // exception, such as a timeout.
                    using var http_response = await client.SendAsync(request);
                    response_result = $"{(int)http_response.StatusCode} - {http_response.StatusCode}";
                    return http_response.IsSuccessStatusCode;
                }
                catch (Exception e)
                {
                    response_result = $"Exception! {e.GetType()} - {e.Message}";
                    return false;
                }
                finally
                {
                    // Runs on both success and failure. It logs header names but not their values,
                    // and reads the body synchronously from the already built content.
                    var body = request.Content!.ReadAsStringAsync().Result;
                    var headers = string.Join(" | ", request.Headers.Select(x => x.Key));
                    
                    var log = new StringBuilder()
                        .AppendLine("HOOK SENT")
                        .AppendLine($"Type: {item.Event.Type}")
                        .AppendLine($"ApiUser Id: {item.ApiClientId}")
                        .AppendLine($"URL: {hook.Url}")
                        .AppendLine($"Headers: {headers}")
                        .AppendLine($"Body: {body}")
                        .AppendLine($"Response: {response_result}")
                        .ToString();

                    _logger.LogDebug(log);
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the send itself, such as building the request or
                // running the logging block, and reports them as false.
                _logger.ApiLog(LoggingEvents.HttpMessageSend, e, "Error launch web hook: {item}", item);
                return false;
            }
        }

        private ConsumerProcessQueue<WebHookNotification> GetNotificationConsumer(int api_user_id)
        {
            // The factory lambda ignores its argument and uses the captured api_user_id, which
            // holds the same key.
            return _notificationConsumerPool.GetOrAdd(api_user_id, (id) => BuildConsumerProcessQueue(api_user_id));
        }

        private ConsumerProcessQueue<WebHookNotification> BuildConsumerProcessQueue(int api_user_id)
        {
            // A new queue is handed a service-restarted notification as its initial item, along
            // with its handler.
            var items = new[]
            {
                new WebHookNotification(api_user_id, NotificationEventFactory.BuildServiceRestartedEvent())
            };
            
            var queue = new ConsumerProcessQueue<WebHookNotification>(NotificationConsumerHandler, items);
            queue.QueueBadProcess += (sender, args) =>
            {
                _logger.LogDebug($"WebHook send fail: BadInvokeCount = {args.BadInvokeCount}, TimeInQueue = {args.TimeInQueue}ms, QueueCount = {args.QueueCount}");
            };
            queue.QueueOverflowed += (sender, args) =>
            {
                _logger.LogWarning($"WebHook sender queue was OVERFLOWED for ApiUser with id {api_user_id}");
            };

            return queue;
        }

        private static HttpRequestMessage BuildHttpRequestMessage(WebHookNotification item, ApiUserHookDto hook, ILogger logger)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, hook.Url)
            {
                Content = ContentHelper.GetStringContent(item.Event)
            };

            if (hook.Config?.CallbackHeaders == null)
            {
                return request;
            }

            foreach (var header_pair in hook.Config.CallbackHeaders)
            {
                // Each header is tried as a request header first and then as a content header,
                // because names such as Content-Type are accepted only among content headers. A
                // header rejected by both is logged and skipped, and the request is still sent.
                if (!request.Headers.TryAddWithoutValidation(header_pair.Key, header_pair.Value)
                 && !request.Content.Headers.TryAddWithoutValidation(header_pair.Key, header_pair.Value))
                {
                    logger.ApiLog(LoggingEvents.InvalidHeader, "InvalidHeader: {key} for ApiClientId: {id}", header_pair.Key, item.ApiClientId);
                }
            }

            return request;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (_disposed && !disposing)
            {
                return;
            }

            // A second Dispose call returns here, so the queues are disposed only once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            // The values are copied to a list before each queue is disposed.
            _notificationConsumerPool.Values.ToList().ForEach(x => x.Dispose());
        }
    }
}
