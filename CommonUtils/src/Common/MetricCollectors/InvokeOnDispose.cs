using System;
using System.Diagnostics;

namespace CommonUtils.Common.MetricCollectors
{
	// Invokes an action when it's disposed. Please use like this: "using( new InvokeOnDispose( time => DoSomething( time ) ) )".
	public class InvokeOnDispose : IDisposable
	{
		private bool _disposed;
		protected readonly Action<TimeSpan> OnDisposeAction;
		protected readonly Stopwatch Sw = new Stopwatch();

		public InvokeOnDispose( Action<TimeSpan> on_dispose_action )
		{
			OnDisposeAction = on_dispose_action;
			Sw.Start();
		}

		public void Dispose()
		{
			// The flag ensures the action runs at most once, even if Dispose is called again.
			if( _disposed )
				return;
			_disposed = true;
			// Stopping before the callback keeps the time spent in the callback out of the
			// measured span.
			Sw.Stop();
			OnDispose();
		}

		protected virtual void OnDispose()
		{
			OnDisposeAction( Sw.Elapsed );
		}
	}

	public class DebugStopwatch : InvokeOnDispose
	{
		/// <summary>
		/// text_pattern is ignored and the action does nothing, so disposing only stops the timer.
		/// </summary>
		public DebugStopwatch( string text_pattern ) : base( t => { } ){}
	}

	// Invokes an action when it's disposed but only if it's spent more than max_time
	public class InvokeOnDisposeIfLongerThan : InvokeOnDispose
	{
		private readonly TimeSpan _maxTime;

		public InvokeOnDisposeIfLongerThan( Action<TimeSpan> on_dispose_action, TimeSpan max_time ) : base( on_dispose_action )
		{
			_maxTime = max_time;
		}

		public InvokeOnDisposeIfLongerThan( Action<TimeSpan> on_dispose_action, int max_time_ms ) : base( on_dispose_action )
		{
			_maxTime = TimeSpan.FromMilliseconds( max_time_ms );
		}

		protected override void OnDispose()
		{
			// Strictly greater: a run exactly equal to max_time does not fire.
			if( Sw.Elapsed > _maxTime )
				OnDisposeAction( Sw.Elapsed );
		}
	}
}
