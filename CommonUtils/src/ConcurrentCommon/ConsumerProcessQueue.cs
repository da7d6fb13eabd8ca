using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CommonUtils.ConcurrentCommon
{
	/// <summary>
	/// Hands posted items one at a time, in order, to the process function on a background task. An
	/// item stays at the head until the function answers true (an exception counts as false). Failures
	/// are retried at once until BadInvokeCountBeforeDelay of them have happened in a row; from then on
	/// each failure raises QueueBadProcess and waits BadInvokeDelayMs. A failed item older than
	/// MaxTimeInQueueMs is dropped.
	/// A post to a queue that already holds QueueMaxCount items is dropped and raises QueueOverflowed.
	/// Times are in ms.
	/// </summary>
	public sealed class ConsumerProcessQueue<T> : IDisposable
	{
		private readonly Func<T, Task<bool>> _processFunc;
		private readonly ConsumerProcessQueueOptions _options;
		private readonly Queue<(T item, long post_time)> _queue = new Queue<(T item, long post_time)>();
		private readonly SemaphoreSlim _signal = new SemaphoreSlim( 0 );
		private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
		private readonly Stopwatch _clock = Stopwatch.StartNew();
		private int _badInvokeCount;

		public event EventHandler<ConsumerProcessQueueEventArgs> QueueOverflowed;
		public event EventHandler<ConsumerProcessQueueEventArgs> QueueBadProcess;

		public ConsumerProcessQueue( Func<T, Task<bool>> process_func, IEnumerable<T> items = null, ConsumerProcessQueueOptions options = null )
		{
			_processFunc = process_func ?? throw new ArgumentNullException( nameof( process_func ) );
			_options = options ?? new ConsumerProcessQueueOptions();
			if( items != null )
				foreach( var item in items )
					Post( item );
			Task.Run( ConsumeAsync );
		}

		public void Post( T item )
		{
			if( _cancellation.IsCancellationRequested )
				return;
			ConsumerProcessQueueEventArgs overflow_args = null;
			lock( _queue )
			{
				if( _queue.Count >= _options.QueueMaxCount )
					overflow_args = BuildEventArgs();
				else
					_queue.Enqueue( ( item, _clock.ElapsedMilliseconds ) );
			}
			if( overflow_args != null )
			{
				QueueOverflowed?.Invoke( this, overflow_args );
				return;
			}
			_signal.Release();
		}

		private async Task ConsumeAsync()
		{
			var token = _cancellation.Token;
			try
			{
				while( true )
				{
					await _signal.WaitAsync( token );
					(T item, long post_time) head;
					lock( _queue )
						head = _queue.Peek();

					while( !await TryProcessAsync( head.item ) )
					{
						token.ThrowIfCancellationRequested();
						ConsumerProcessQueueEventArgs bad_args;
						lock( _queue )
						{
							_badInvokeCount++;
							bad_args = BuildEventArgs();
						}
						if( bad_args.TimeInQueue > _options.MaxTimeInQueueMs )
							break;
						if( _badInvokeCount >= _options.BadInvokeCountBeforeDelay )
						{
							QueueBadProcess?.Invoke( this, bad_args );
							await Task.Delay( _options.BadInvokeDelayMs, token );
						}
					}

					token.ThrowIfCancellationRequested();
					lock( _queue )
					{
						_queue.Dequeue();
						_badInvokeCount = 0;
					}
				}
			}
			catch( OperationCanceledException )
			{
			}
		}

		private async Task<bool> TryProcessAsync( T item )
		{
			try
			{
				return await _processFunc( item );
			}
			catch( Exception )
			{
				return false;
			}
		}

		/// <summary>
		/// Called under the queue lock; TimeInQueue is the age of the head item.
		/// </summary>
		private ConsumerProcessQueueEventArgs BuildEventArgs()
		{
			var time_in_queue = _queue.Count > 0 ? _clock.ElapsedMilliseconds - _queue.Peek().post_time : 0;
			return new ConsumerProcessQueueEventArgs( _queue.Count, _badInvokeCount, time_in_queue );
		}

		public void Dispose()
		{
			_cancellation.Cancel();
		}
	}
}
