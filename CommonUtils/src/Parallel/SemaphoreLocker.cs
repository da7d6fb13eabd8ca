/*
 * Runs async work one call at a time. A semaphore with count 1 is held for the whole awaited
 * worker and released even if the worker throws.
 */
using System;
using System.Threading.Tasks;

namespace CommonUtils.Parallel
{
	public class SemaphoreLocker
	{
		readonly System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim( 1, 1 );

		public async Task LockAsync( Func<Task> worker )
		{
			await _semaphore.WaitAsync();
			try
			{
				await worker();
			}
			finally
			{
				_semaphore.Release();
			}
		}
	}
}
