/*
 * Keeps the most recent log events in memory: the NLog target registered as MemoryLogger copies
 * each event, except those from HttpClient loggers, into a shared static queue capped at 1000
 * entries, which ReadAll returns as a snapshot list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NLog;
using NLog.Targets;

namespace MediaIntegration.API.Utils
{

    public class MemoryLoggerRepoItem
    {
        public DateTime TimeStamp { get; set; }

        public string LoggerName { get; set; }
        
        public string Level { get; set; }

        public string FormattedMessage { get; set; }

        public int SequenceID { get; set; }

        public MemoryLoggerRepoItem()
        {
        }

        public MemoryLoggerRepoItem(LogEventInfo info)
        {
            TimeStamp = info.TimeStamp;
            LoggerName = info.LoggerName;
            Level = info.Level.ToString();
            FormattedMessage = info.FormattedMessage;
            SequenceID = info.SequenceID;
        }
    }


    public static class MemoryLoggerRepo
    {
        private static readonly ConcurrentQueue<MemoryLoggerRepoItem> _queue = new ConcurrentQueue<MemoryLoggerRepoItem>();

        private const int MAX_ITEMS = 1000;
        /// <summary>
        /// Enqueues first, then trims from the oldest end; with concurrent callers the count can
        /// briefly exceed MAX_ITEMS, and the loop keeps dequeuing until it is back at 1000.
        /// </summary>
        public static void Add(LogEventInfo info)
        {
            _queue.Enqueue(new MemoryLoggerRepoItem(info));
            while (_queue.Count > MAX_ITEMS)
            {
                _queue.TryDequeue(out _);
            }
        }

        public static List<MemoryLoggerRepoItem> ReadAll()
        {
            // Copies the queue into a new list, oldest first, so callers can iterate while logging
            // continues.
            return _queue.ToList();
        }
    }



    [Target("MemoryLogger")]
    public class MemoryLogger: TargetWithLayout
    {

        private readonly List<string> _ignoredLoggerPrefixes = new List<string>()
        {
           "System.Net.Http.HttpClient"
        };


        protected override void Write(LogEventInfo logEvent)
        {
            // A null logger name counts as no match, so such events are kept.
            if (_ignoredLoggerPrefixes.Any(x => logEvent.LoggerName?.StartsWith(x)??false))
            {
                return;
            }

            MemoryLoggerRepo.Add(logEvent);
        }


    }
}
