using System;
using System.Threading;

namespace OfficeCommon.Misc
{
    /// <summary>
    /// Machine-wide lock held for a using scope: every part waits on the same named mutex, so the
    /// failed-notes files and the upload database are used by one holder at a time. Throws
    /// TimeoutException when the lock is not had within the timeout.
    /// </summary>
    public class SingleGlobalInstance : IDisposable
    {
        private const string MutexName = @"Global\DalretoOfficeSingleGlobalInstance";
        private readonly Mutex _mutex;
        private bool _hasHandle;

        public SingleGlobalInstance(int timeoutMs)
        {
            _mutex = new Mutex(false, MutexName);
            try
            {
                _hasHandle = _mutex.WaitOne(timeoutMs, false);
            }
            catch (AbandonedMutexException)
            {
                // The last holder ended without releasing: the lock is ours now.
                _hasHandle = true;
            }
            if (!_hasHandle)
            {
                _mutex.Dispose();
                throw new TimeoutException("Timeout waiting for exclusive access on SingleGlobalInstance");
            }
        }

        public void Dispose()
        {
            if (_hasHandle)
            {
                _mutex.ReleaseMutex();
                _hasHandle = false;
            }
            _mutex.Dispose();
        }
    }
}
