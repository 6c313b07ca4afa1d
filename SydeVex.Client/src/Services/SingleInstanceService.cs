/*
 * Enforces one running copy per user within a session and lets a later copy wake the first. Create
 * opens two named kernel objects: an auto-reset event and a mutex whose creation result marks the
 * primary instance. The primary calls StartListening to run a callback on each signal. A secondary
 * calls SignalPrimaryInstance and then exits. Dispose stops the listener and releases both
 * handles.
 */
using System;
using System.Security.Principal;
using System.Threading;

namespace SydeVex.Client.Services
{
    public sealed class SingleInstanceService : IDisposable
    {
        private readonly EventWaitHandle _activationEvent;
        private readonly Mutex _mutex;
        private RegisteredWaitHandle _activationWait;
        private bool _disposed;

        private SingleInstanceService(EventWaitHandle activationEvent, Mutex mutex, bool isPrimaryInstance)
        {
            _activationEvent = activationEvent;
            _mutex = mutex;
            IsPrimaryInstance = isPrimaryInstance;
        }

        public bool IsPrimaryInstance { get; }

        public static SingleInstanceService Create()
        {
            // Both object names end with the user's SID, with dashes turned into underscores, so
            // each user gets separate objects inside the session-local namespace.
            string sid = GetIdentity();
            EventWaitHandle activationEvent = null;
            Mutex mutex = null;

            try
            {
                activationEvent = new EventWaitHandle(
                    false,
                    EventResetMode.AutoReset,
                    @"Local\ELTENO.Access.Activate." + sid);
                // `created` is true only for the process that brought the mutex into existence;
                // later processes open the existing mutex without owning it.
                mutex = new Mutex(true, @"Local\ELTENO.Access." + sid, out bool created);
                return new SingleInstanceService(activationEvent, mutex, created);
            }
            catch
            {
                // If the mutex constructor throws, the event handle already opened is closed here
                // before the exception is rethrown.
                mutex?.Dispose();
                activationEvent?.Dispose();
                throw;
            }
        }

        public void StartListening(Action activationRequested)
        {
            if (!IsPrimaryInstance)
                throw new InvalidOperationException("Only the primary instance can listen for activation.");
            if (activationRequested == null)
                throw new ArgumentNullException("activationRequested");
            ThrowIfDisposed();
            if (_activationWait != null)
                throw new InvalidOperationException("The activation listener is already running.");

            // With an infinite timeout and executeOnlyOnce false, the registration re-arms after
            // every wake. Each Set of the auto-reset event releases one callback on a thread-pool
            // thread, so the callback must marshal to the UI thread itself.
            _activationWait = ThreadPool.RegisterWaitForSingleObject(
                _activationEvent,
                (_, timedOut) =>
                {
                    if (!timedOut)
                        activationRequested();
                },
                null,
                Timeout.Infinite,
                false);
        }

        public void SignalPrimaryInstance()
        {
            ThrowIfDisposed();
            _activationEvent.Set();
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            // The wait is unregistered before the event is disposed, so the pool no longer waits
            // on a closed handle.
            _activationWait?.Unregister(null);
            if (IsPrimaryInstance)
            {
                try
                {
                    // ReleaseMutex throws ApplicationException when the calling thread does not
                    // own the mutex. That exception is swallowed so disposal still closes both
                    // handles.
                    _mutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
            }
            _mutex.Dispose();
            _activationEvent.Dispose();
        }

        private static string GetIdentity()
        {
            return (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName)
                .Replace('-', '_');
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(SingleInstanceService));
        }
    }
}
