/*
 * Awaits a semaphore and returns a handle that releases it on Dispose, meant for a using block
 * around the guarded code.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CommonUtils.Parallel
{
    public static class SemaphoreSlimExtensions
    {
        public static async Task<IDisposable> UseWaitAsync( this SemaphoreSlim semaphore, CancellationToken cancel_token = default( CancellationToken ) )
        {

            // If the wait is cancelled, OperationCanceledException is thrown before anything is
            // acquired, so no handle is returned and nothing needs releasing.
            await semaphore.WaitAsync( cancel_token ).ConfigureAwait( false );
            return new ReleaseWrapper( semaphore );
        }

        private class ReleaseWrapper : IDisposable
        {

            private readonly SemaphoreSlim _semaphore;
            private bool _isDisposed;

            public ReleaseWrapper( SemaphoreSlim semaphore )
            {
                _semaphore = semaphore;
            }

            public void Dispose()
            {
                // A second Dispose is ignored, so one acquisition gives exactly one Release.
                if ( _isDisposed )
                    return;
                _semaphore.Release();
                _isDisposed = true;
            }
        }
    }
}
