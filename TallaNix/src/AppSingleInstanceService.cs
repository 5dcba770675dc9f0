/*
 * Detects a second running copy of the application in the current session through a named mutex;
 * Initialize has to run before IsAppInstanceExists, and Dispose gives up ownership.
 */
#region Using directives

using System.Threading;

#endregion // Using directives.


namespace TallaNix
    {
    class AppSingleInstanceService
        {
        bool _isMutexOwned;
        Mutex _mutex;

        internal AppSingleInstanceService()
            {
            }

        internal void Initialize(string appInstanceKey)
            {
            var appMutexName = string.Format(@"Local\{0}", appInstanceKey);
            // createdNew is true only when this call made the mutex, and only then does this
            // thread own it; every later call relies on that flag.
            _mutex = new Mutex(initiallyOwned: true, name: appMutexName, createdNew: out _isMutexOwned);
            }

        internal bool IsAppInstanceExists()
            {
            // Before Initialize the flag is still false, so this would report an existing
            // instance.
            return !_isMutexOwned;
            }

        internal void Dispose()
            {
            if (_mutex != null)
                {
                // ReleaseMutex has to run on the same thread that called Initialize.
                if (_isMutexOwned) _mutex.ReleaseMutex();
                _mutex.Close();
                _mutex = null;
                }
            }
        }
    }
