using System;
using System.Threading;
using Agilent.SA.Utils;

namespace Agilent.SA.LicenseHandlerInterfaces
{
    /// <summary>
    /// A named reader/writer lock that runs a function while it holds the lock. It is re-entrant:
    /// a thread that holds the write lock may take the read or the write lock again, and a reader
    /// may read again; a reader may not go on to the write lock.
    /// </summary>
    public sealed class LicenseReaderWriterLock
    {
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public LicenseReaderWriterLock(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public TResult DoInReadLock<TResult>(Func<TResult> func)
        {
            return InReadLock(func);
        }

        public TResult DoInReadLock<T1, TResult>(Func<T1, TResult> func, T1 arg1)
        {
            return InReadLock(() => func(arg1));
        }

        public TResult DoInReadLock<T1, T2, TResult>(Func<T1, T2, TResult> func, T1 arg1, T2 arg2)
        {
            return InReadLock(() => func(arg1, arg2));
        }

        public void DoInReadLock<T1>(Action<T1> action, T1 arg1)
        {
            InReadLock(() => { action(arg1); return true; });
        }

        public void DoInReadLock<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            InReadLock(() => { action(arg1, arg2); return true; });
        }

        public void DoInReadLock<T1, T2, T3>(Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3)
        {
            InReadLock(() => { action(arg1, arg2, arg3); return true; });
        }

        public TResult DoInWriteLock<T1, TResult>(Func<T1, TResult> func, T1 arg1)
        {
            return InWriteLock(() => func(arg1));
        }

        public TResult DoInWriteLock<T1, T2, TResult>(Func<T1, T2, TResult> func, T1 arg1, T2 arg2)
        {
            return InWriteLock(() => func(arg1, arg2));
        }

        public void DoInWriteLock<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            InWriteLock(() => { action(arg1, arg2); return true; });
        }

        public void DoInWriteLock<T1, T2, T3>(Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3)
        {
            InWriteLock(() => { action(arg1, arg2, arg3); return true; });
        }

        /// <summary>True when this thread holds the read or the write lock; else it reports why it was asked.</summary>
        public bool VerifyReadLockHeld(string context)
        {
            return Verify(_lock.IsReadLockHeld || _lock.IsUpgradeableReadLockHeld || _lock.IsWriteLockHeld, "read", context);
        }

        /// <summary>True when this thread holds the write lock; else it reports why it was asked.</summary>
        public bool VerifyWriteLockHeld(string context)
        {
            return Verify(_lock.IsWriteLockHeld, "write", context);
        }

        /// <summary>Releases the lock at shutdown; it must not be used afterwards.</summary>
        public void Unregister()
        {
            _lock.Dispose();
        }

        private TResult InReadLock<TResult>(Func<TResult> func)
        {
            _lock.EnterReadLock();
            return RunThenExit(func, _lock.ExitReadLock);
        }

        private TResult InWriteLock<TResult>(Func<TResult> func)
        {
            _lock.EnterWriteLock();
            return RunThenExit(func, _lock.ExitWriteLock);
        }

        private static TResult RunThenExit<TResult>(Func<TResult> func, Action exitLock)
        {
            try
            {
                return func();
            }
            finally
            {
                exitLock();
            }
        }

        private bool Verify(bool held, string kind, string context)
        {
            AssertUtil.DebugAssert(Name + " lock", held, context, "the " + kind + " lock is not held");
            return held;
        }
    }
}
