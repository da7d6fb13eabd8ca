/*
 * Exercises ConsumerProcessQueue<T> from outside. Each test builds a queue around a handler lambda
 * that records what it receives, then feeds it items. WaitUntil polls that record until the
 * expected state appears or five seconds pass. Together the tests cover in-order, one-at-a-time
 * handling; retries and the QueueBadProcess event for a handler answering false; dropping failed
 * items older than MaxTimeInQueueMs; overflow at QueueMaxCount; and a consumer stopped by Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonUtils.ConcurrentCommon;
using Xunit;

namespace MediaIntegration.Tests
{
    public class ConsumerProcessQueueTests
    {
        /// <summary>
        /// Polls every 5 ms. Assert.True fails the test once 5000 ms pass without the condition
        /// holding, so a stalled queue ends the test instead of hanging it.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void Items_are_handled_one_at_a_time_in_order_initial_items_first()
        {
            var handled = new ConcurrentQueue<int>();
            // running counts handler calls in flight. If a second call starts before the first
            // decrements, Interlocked.Increment returns 2 and overlapped latches to true.
            var running = 0;
            var overlapped = false;
            // Items 1 and 2 come through the constructor and must be handled before the posted 3
            // to 20.
            using var queue = new ConsumerProcessQueue<int>(async i =>
            {
                overlapped |= Interlocked.Increment(ref running) > 1;
                await Task.Delay(1);
                handled.Enqueue(i);
                Interlocked.Decrement(ref running);
                return true;
            }, new[] { 1, 2 });
            for (var i = 3; i <= 20; i++) queue.Post(i);

            WaitUntil(() => handled.Count == 20);
            // Comparing whole sequences checks order and also rules out duplicates or losses.
            Assert.Equal(Enumerable.Range(1, 20), handled);
            Assert.False(overlapped);
        }

        [Fact]
        public void Handler_answering_false_is_retried_at_once_then_after_delays_raising_bad_process()
        {
            var options = new ConsumerProcessQueueOptions { BadInvokeCountBeforeDelay = 2, BadInvokeDelayMs = 300 };
            var sw = Stopwatch.StartNew();
            var calls = new List<(string item, long at)>();
            var bad_counts = new ConcurrentQueue<int>();
            // The post-decrement makes "a" answer false while the old value is above 0 (3, 2, 1)
            // and true on its fourth call, so four calls to "a" precede "b".
            var failures_left = 3;
            using var queue = new ConsumerProcessQueue<string>(item =>
            {
                lock (calls) calls.Add((item, sw.ElapsedMilliseconds));
                return Task.FromResult(item != "a" || failures_left-- <= 0);
            }, null, options);
            // Records the BadInvokeCount of each event. Only the second and third failures, where
            // the count has reached 2, should raise it.
            queue.QueueBadProcess += (s, e) => bad_counts.Enqueue(e.BadInvokeCount);
            queue.Post("a");
            queue.Post("b");

            // calls is a plain List, so reads take the same lock the handler writes under.
            WaitUntil(() => { lock (calls) return calls.Any(x => x.item == "b"); });
            Assert.Equal(new[] { "a", "a", "a", "a", "b" }, calls.Select(x => x.item));
            // 1st failure: retried at once; 2nd and 3rd (count reached 2): event, then the delay.
            Assert.True(calls[1].at - calls[0].at < 250);
            // 290 instead of 300 allows for timer granularity. The 250 bound above keeps an
            // immediate retry distinct from a delayed one.
            Assert.True(calls[2].at - calls[1].at >= 290);
            Assert.True(calls[3].at - calls[2].at >= 290);
            Assert.Equal(new[] { 2, 3 }, bad_counts);
        }

        [Fact]
        public void Failed_item_older_than_max_time_in_queue_is_dropped()
        {
            // After every failure "bad" waits 20 ms. It is retried until it has been queued over
            // 60 ms and then dropped, and only then can "good" run.
            var options = new ConsumerProcessQueueOptions { MaxTimeInQueueMs = 60, BadInvokeCountBeforeDelay = 1, BadInvokeDelayMs = 20 };
            var handled = new ConcurrentQueue<string>();
            using var queue = new ConsumerProcessQueue<string>(item =>
            {
                handled.Enqueue(item);
                return Task.FromResult(item != "bad");
            }, new[] { "bad", "good" }, options);

            WaitUntil(() => handled.Contains("good"));
            Assert.Equal("bad", handled.First());
            Assert.Equal("good", handled.Last());
        }

        [Fact]
        public void Post_to_a_full_queue_drops_the_item_and_raises_overflow()
        {
            var release = new TaskCompletionSource<bool>();
            var handled = new ConcurrentQueue<int>();
            var overflows = new ConcurrentQueue<int>();
            // Every call waits on release, so all three Posts happen before any item finishes. The
            // third is expected to overflow with QueueCount 2 and never reach the handler.
            using var queue = new ConsumerProcessQueue<int>(async i =>
            {
                await release.Task;
                handled.Enqueue(i);
                return true;
            }, null, new ConsumerProcessQueueOptions { QueueMaxCount = 2 });
            queue.QueueOverflowed += (s, e) => overflows.Enqueue(e.QueueCount);

            queue.Post(1);
            queue.Post(2);
            queue.Post(3);
            release.SetResult(true);

            WaitUntil(() => handled.Count == 2);
            // The pause gives a late handling of item 3 time to show up in the assertions.
            Thread.Sleep(50);
            Assert.Equal(new[] { 1, 2 }, handled);
            Assert.Equal(new[] { 2 }, overflows);
        }

        [Fact]
        public async Task Dispose_stops_the_consumer()
        {
            // started tells the test that item 1 is inside the handler; release holds it there
            // while Dispose and Post(3) run.
            var started = new TaskCompletionSource<bool>();
            var release = new TaskCompletionSource<bool>();
            var handled = new ConcurrentQueue<int>();
            var queue = new ConsumerProcessQueue<int>(async i =>
            {
                started.TrySetResult(true);
                await release.Task;
                handled.Enqueue(i);
                return true;
            }, new[] { 1, 2 });

            await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
            queue.Dispose();
            queue.Post(3);
            release.SetResult(true);

            // Only item 1, already in the handler, may finish. Item 2 and item 3 must never be
            // handled, and the 100 ms pause gives either one time to appear.
            WaitUntil(() => handled.Count == 1);
            Thread.Sleep(100);
            Assert.Equal(new[] { 1 }, handled);
        }
    }
}
