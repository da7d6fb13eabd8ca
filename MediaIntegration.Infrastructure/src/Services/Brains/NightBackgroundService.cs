/*
 * Fires one telemetry send per night at a random time. The constructor, and each firing, picks a
 * start moment on the following day. Each UpdateAsync call only compares the local clock against
 * that moment.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Services.Brains
{
    public class NightBackgroundService : IDbChecker
    {
        private readonly ITelemetryService _telemetryService;
        private readonly Random _random;
        private DateTime _startDateTime;

        public NightBackgroundService(ITelemetryService telemetry_service)
        {
            _telemetryService = telemetry_service;
            _random = new Random();
            _startDateTime = GetNextStartDateTime();
        }

        public string DbCheckerName => nameof(NightBackgroundService);

        public int UpdateIntervalMagnifier => 1;

        public Task InitAsync(SqlConnection connection)
        {
            return Task.CompletedTask;
        }

        public async Task UpdateAsync(SqlConnection connection)
        {
            if (DateTime.Now < _startDateTime)
            {
                return;
            }

            // The next start is set before sending, so later polls today fall through the early
            // return.
            _startDateTime = GetNextStartDateTime();

            // The send is not awaited. The one-hour token is not passed to Send, so it can only
            // stop the task from starting and cannot interrupt a send already running.
            _ = Task.Run(() => _telemetryService.Send(), new CancellationTokenSource(new TimeSpan(1, 0, 0)).Token);

            await Task.CompletedTask;
        }

        private DateTime GetNextStartDateTime()
        {
            var date = DateTime.Today.AddDays(1);
            // Next(60, 240) gives 60 to 239 minutes, so tomorrow between 01:00 and 03:59.
            return date.AddMinutes(_random.Next(60, 240));
        }
    }
}
