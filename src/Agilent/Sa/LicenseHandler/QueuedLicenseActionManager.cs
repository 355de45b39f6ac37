using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Agilent.SA.PhysicalLicenseInterfaces;
using Agilent.SA.SystemInternal;

namespace Agilent.SA.LicenseHandler
{
    /// <summary>
    /// Base class for all license actions
    /// </summary>
    internal abstract class LicenseActionBase
    { 
        /// <summary>
        /// Base class constructor
        /// </summary>
        public LicenseActionBase()
        {
            CreateTime = DateTime.Now;
            // Ids are unique across all action types and are safe to assign from any thread. The
            // first action gets 1.
            _id = Interlocked.Increment(ref _nextId);
        }

        /// <summary>
        /// Time this object was created
        /// </summary>
        public DateTime CreateTime
        {
            get;
            private set;
        }

        /// <summary>
        /// A sequential number tied to the instantiation of this object
        /// </summary>
        public long IdNumber
        { get { return _id; } }

        /// <summary>
        /// Returns true if the owner of this action is shutting down
        /// </summary>
        public bool ShuttingDown
        {
            // Without a function, for example before Add, this is always false.
            get { return ShuttingDownFunc != null && ShuttingDownFunc(); }
        }
        internal void SetShuttingDownFunction(Func<bool> shuttingDownFunc)
        {
            ShuttingDownFunc = shuttingDownFunc;
        }


        /// <summary>
        /// Performs the action unless shutting down, logging any exception
        /// </summary>
        public void PerformAction()
        {
            // Actions are skipped once the owning manager is disposed.
            if (ShuttingDown)
                return;
            string license = string.IsNullOrEmpty(LicenseId) ? "<unknown>" : LicenseId;
            LicenseHandler.DiagTimer diagTimer = LicenseHandler.DiagTimer.ConditionallyCreateTimer(string.Format("License Action #{0}: {1}", _id, ActionType), string.Format("Lic={0}", license), TraceLevel.Info, false);
            try
            {
                DoAction();
            }
            catch (Exception ex)
            {
                MessageLogger.Instance.PublishException(GetType().Name, ex);
            }
            finally
            {
                if (diagTimer != null)
                    diagTimer.Stop(null);
            }
        }

        /// <summary>
        /// Perform the action
        /// </summary>
        protected abstract void DoAction();

        /// <summary>
        /// Summary string for this action
        /// </summary>
        public override string ToString()
        {
            return string.Format("LicenseAction #{0} - {1}, Lic='{2}'", IdNumber, ActionType, LicenseId);
        }

        /// <summary>
        /// Text string that describes what the action is for
        /// </summary>
        public abstract string ActionType
        {
            get;
        }

        /// <summary>
        /// Text string that has the summary of what licenses this relates to.
        /// </summary>
        public abstract string LicenseId
        {
            get;
        }
        private static long _nextId = 0;

        Func<bool> ShuttingDownFunc = null;//set to non-null to check first before performing the action, or whenever it may be engaged in a hang that is going to cause a watchdog problem
        private long _id;
    }

    /// <summary>
    /// Class to process license action on another thread, to protect the ALP thread's watchdog
    /// </summary>
    internal sealed class QueuedLicenseActionManager: IDisposable
    {
        /// <summary>
        /// Constructor for the QueuedLicenseActionManager
        /// </summary>
        public QueuedLicenseActionManager()
        {
            _actionThread = new System.Threading.Thread(ActionLoop);
            _actionThread.Name = "LicenseActionLoop";
            _actionThread.IsBackground = true;
            _actionThread.Start();
        }

        /// <summary>
        /// Add a license action to the queue
        /// </summary>
        /// <param name="action">Action to enqueue.</param>
        public void Add(LicenseActionBase action)
        {
            // This early check is repeated under the lock, so an Add racing with Dispose never
            // enqueues after the queue has been cleared.
            if (_disposed)
                return;
            if (action == null)
                return;
            // The action takes the manager's disposed state, so its delay loop and its action stop
            // once Dispose runs.
            action.SetShuttingDownFunction(IsDisposed);
            int queueLength = 0;

            lock (_stateLock)
            {
                if (!_disposed)
                {
                    _queue.Enqueue(action);
                    queueLength = _queue.Count;
                }
            }
            // The event is set even when nothing was enqueued. The loop then finds an empty queue
            // and resets it.
            _newEventReceived.Set();
            if (LicenseHandler.DebugSwitch.TraceVerbose)
            {
                Trace.WriteLine(string.Format("{0} queue count = {1}, enqueued: {2}", GetType().Name, queueLength, action.ToString()), LicenseHandler.DebugSwitch.DisplayName);
            }

        }

        /// <summary>
        /// Returns true if the Dispose() method has been called.
        /// </summary>
        public bool IsDisposed()
        {
            return _disposed;
        }

        /// <summary>
        /// Action loop for all queued license actions
        /// </summary>
        private void ActionLoop()
        {
            
            LicenseHandler.DiagTimer diagTimer = LicenseHandler.DiagTimer.ConditionallyCreateTimer(string.Format("{0}.ActionLoop()", GetType().Name), "", TraceLevel.Info, false);
            while (!_disposed)
            {
                try
                {
                    // A ManualResetEvent stays signaled while items remain, so each pass takes one
                    // action and loops again without blocking. The finally block resets the event
                    // only when the queue is empty.
                    _newEventReceived.WaitOne();

                    if (_disposed) // don't do ANYTHING if the class is disposed.
                    {
                        break;
                    }

                    LicenseActionBase nextAction = null;
                    lock (_stateLock)
                    {
                        if (_queue.Count > 0)
                        {
                            nextAction = _queue.Dequeue();
                        }
                    }
                    if (nextAction != null)
                    {
                        nextAction.PerformAction();
                    }

                    if (_disposed)
                    {
                        break;
                    }

                }
                catch (Exception x)
                {
                    Trace.WriteLine(string.Format("{0} caught and ignoring {1}: {2}", GetType().Name, x.GetType(), x.Message));
                }
                finally
                {
                    if (!_disposed)
                    {
                        lock (_stateLock)
                        {
                            // Reset happens under the same lock as Enqueue. An Add cannot slip
                            // between the empty check and Reset, so no wakeup is lost.
                            if (_queue.Count == 0 && !_disposed)
                            {
                                _newEventReceived.Reset();
                            }
                        }
                    }
                }
            }
            if (diagTimer != null)
                diagTimer.Stop(null);
        }


        /// <summary>
        /// Simulate destructor
        /// </summary>
        public void Dispose()
        {
            if (_disposed) // don't do ANYTHING if the class is disposed.
                return;
            LicenseHandler.DiagTimer diagTimer = LicenseHandler.DiagTimer.ConditionallyCreateTimer(string.Format("{0}.Dispose()", GetType().Name), "", TraceLevel.Info, false);
            string errorMessage = null;
            // The flag is set before clearing and signaling so the loop exits instead of taking
            // another action. Any action already running sees ShuttingDown and cuts short its
            // delay.
            _disposed = true;

            lock (_stateLock)
            {
                _queue.Clear();
            }

            _newEventReceived.Set(); // let the thread close.
            if (_actionThread != null)
            {
                try
                {
                    // A join that times out after 5 s is only logged. The thread is a background
                    // thread and will not keep the process alive.
                    bool result = _actionThread.Join(5000);
                    if (!result)
                    {
                        errorMessage = "Timed out trying to Join action loop thread";
                    }
                }
                catch (Exception ex)
                {
                    errorMessage = string.Format("{0} while trying to Join action loop thread: {1}", ex.GetType().Name, ex.Message);
                }
                _actionThread = null;
            }
            if (diagTimer != null)
                diagTimer.Stop(errorMessage);
        }

        Thread _actionThread;

        object _stateLock = new object();
        bool _disposed = false;
        ManualResetEvent _newEventReceived = new ManualResetEvent(false);
        Queue<LicenseActionBase> _queue = new Queue<LicenseActionBase>();
    }

    /// <summary>
    /// Common class for all program actions intended to deal with license state changes
    /// </summary>
    internal abstract class LicenseAlpEventAction: LicenseActionBase
    {
        /// <summary>
        /// Abstract base class constructor
        /// </summary>
        public LicenseAlpEventAction(IPhysicalLicense physicalLicense)
        {
            PhysicalLicense = physicalLicense;
            // Each new event pushes a shared deadline to 100 ms after its creation. This deadline
            // is static, so it is shared by every queued event of every manager.
            DateTime waitUntilTime = CreateTime.AddMilliseconds(100);
            if (waitUntilTime > _waitUntilTime)
            {
                _waitUntilTime = waitUntilTime;
                if (LicenseHandler.DebugSwitch.TraceVerbose)
                {
                    string waitText = waitUntilTime.ToString("hh:mm:ss.fff");
                    Trace.WriteLine(string.Format("{0}; setting 'wait until time' to {1}", ToString(), waitText), LicenseHandler.DebugSwitch.DisplayName);
                }
            }
        }

        public override string LicenseId
        {
            get { return PhysicalLicense == null ? "<null>" : PhysicalLicense.Key.ToString(); }
        }
        protected override void DoAction()
        {
            // Every event waits until 100 ms after the newest event, even one created after it was
            // queued. A burst of events therefore runs only after the burst has settled.
            DelayForOtherAlpEvents();
            if (ShuttingDown)
                return;
            DoAlpAction();
        }
        protected IPhysicalLicense PhysicalLicense
        {
            get;
            private set;
        }

        /// <summary>
        /// Perform the action queued for later.
        /// </summary>
        protected abstract void DoAlpAction();

        private void DelayForOtherAlpEvents()
        {
            Stopwatch diagTimer = new Stopwatch();
            diagTimer.Start();
            // The loop sleeps in slices of at most 25 ms so shutdown is noticed quickly. It
            // re-reads the deadline each pass because later events can extend it.
            while (_waitUntilTime > DateTime.Now && !ShuttingDown)
            {
                // If the deadline passes between the loop check and this line, the value is zero
                // or negative and the sleep is skipped.
                int waitTimeMsc = Math.Min(25, (int)(_waitUntilTime - DateTime.Now).TotalMilliseconds);
                if (waitTimeMsc > 0)
                { 
                    System.Threading.Thread.Sleep(waitTimeMsc);
                }
            }
            diagTimer.Stop();
            if (LicenseHandler.DebugSwitch.TraceVerbose)
            {
                Trace.WriteLine(string.Format("{0} waited for other ALP events for {1} ms", ToString(), (int)diagTimer.ElapsedMilliseconds), LicenseHandler.DebugSwitch.DisplayName);
            }
        }
        private static DateTime _waitUntilTime = DateTime.MinValue;
    }

    internal class LicenseInstallAction: LicenseAlpEventAction
    {
        public LicenseInstallAction(Action<PhysicalLicenseState, IPhysicalLicense> action, PhysicalLicenseState priorState, IPhysicalLicense physicalLicense)
            : base(physicalLicense)
        {
            EvaluateInstalledLicense = action;
            _priorState = priorState;
        }

        public override string ActionType
        {
            get { return "Evaluate Installed License"; }
        }

        protected override void DoAlpAction()
        {
            EvaluateInstalledLicense(_priorState, PhysicalLicense);
        }
        PhysicalLicenseState _priorState;
        Action<PhysicalLicenseState, IPhysicalLicense> EvaluateInstalledLicense;
    }

    internal class LicenseRemovedExpiredAction: LicenseAlpEventAction
    {
        public LicenseRemovedExpiredAction(Action<IPhysicalLicense, PhysicalLicenseState, PhysicalLicenseEventType> action, IPhysicalLicense physicalLicense, PhysicalLicenseState notActiveState, PhysicalLicenseEventType notActiveEvent)
            : base(physicalLicense)
        {
            EvaluateRemovedExpiredLicense = action;
            _notActiveState = notActiveState;
            _notActiveEvent = notActiveEvent;
        }

        public override string ActionType
        {
            get { return string.Format("Evaluate {0} License", _notActiveEvent); }
        }

        protected override void DoAlpAction()
        {
            EvaluateRemovedExpiredLicense(PhysicalLicense, _notActiveState, _notActiveEvent);
        }
        PhysicalLicenseState _notActiveState;
        PhysicalLicenseEventType _notActiveEvent;
        Action<IPhysicalLicense, PhysicalLicenseState, PhysicalLicenseEventType> EvaluateRemovedExpiredLicense;
    }


}
