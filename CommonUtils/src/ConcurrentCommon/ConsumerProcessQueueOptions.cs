/*
 * Holds default limits for a consumer process queue: at most 500 items, 10 minutes in queue, and a
 * 30-second delay after 3 bad invokes. The event args type reports the queue count, the bad invoke
 * count and the time in queue.
 */
using System;

namespace CommonUtils.ConcurrentCommon
{
	public class ConsumerProcessQueueOptions
	{
		public int QueueMaxCount { get; set; } = 500;
		public int MaxTimeInQueueMs { get; set; } = 600 * 1000; // 10 min
		public int BadInvokeCountBeforeDelay { get; set; } = 3;
		public int BadInvokeDelayMs { get; set; } = 30 * 1000; // 30 sec
	}

	public class ConsumerProcessQueueEventArgs : EventArgs
	{
		public int QueueCount { get; }
		public int BadInvokeCount { get; }
		public long TimeInQueue { get; }

		public ConsumerProcessQueueEventArgs( int queue_count, int bad_invoke_count, long time_in_queue )
		{
			QueueCount = queue_count;
			BadInvokeCount = bad_invoke_count;
			TimeInQueue = time_in_queue;
		}
	}
}
