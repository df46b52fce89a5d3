/*
 * Runs queued method calls one at a time on a single background thread, invoking each by name
 * through reflection on its target. Callers add calls with AddMethod, but nothing runs until
 * Start; Stop pauses the worker after its current call without emptying the queue. Three
 * manual-reset events coordinate the two sides: the running event releases the worker only when
 * started and non-empty, the waiting event shows the worker is parked, and the empty event lets
 * callers wait for the queue to drain. The queue is bounded and drops its oldest entry when full.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Globalization;
using Obrotro.Euem.Sems.Library.Tracing;
using Obrotro.Euem.Sems.Library.Logging;

namespace Obrotro.Euem.Sems.Library.MethodCallProcessing
{
    internal class MethodCallProcessingQueue : IDisposable, IMethodCallProcessingQueue
    {
        public const string ThreadName = "Method Call Processing";

        public const string SemsProcessingQueueLengthLimitKeyName  = "SemsProcessingQueueLengthLimit";
        /// <summary>
        /// Set in the constructor from the registry, falling back to DefaultQueueLengthLimit when
        /// the entry yields 0.
        /// </summary>
        public readonly uint QueueLengthLimit = DefaultQueueLengthLimit;
        public const uint DefaultQueueLengthLimit  = 1000;

        /// <summary>
        /// Also the lock object that guards the queue, the drop counter, the exceeded flag and the
        /// running event's state.
        /// </summary>
        private readonly Queue<MethodCallInfo> queueProcessing;

        private readonly ManualResetEvent eventThreadIsRunning;
        private readonly ManualResetEvent eventThreadIsWaiting;
        private readonly ManualResetEvent eventQueueIsEmpty;

        private readonly Thread threadProcessing;

        private readonly ISemsTrace trace;

        private readonly ISemsLog log;

        private readonly ISemsRegistryAccessor registry;

        /// <summary>
        /// Checked by the worker before each wait and after each wake; once it is true the worker
        /// exits its loop.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Written by Start and Stop; the worker is blocked by the running event, not by reading
        /// this flag directly.
        /// </summary>
        private bool isStarted;

        /// <summary>
        /// True from the first drop until the queue falls to 90% of the limit, so the exceeded
        /// warning is logged once per episode and the recovery warning once after it.
        /// </summary>
        private bool haveLoggedQueueLengthExceed;

        /// <summary>
        /// Running total of dropped calls, only ever incremented, under the queue lock.
        /// </summary>
        uint methodsDroppedDueToFullQueue;

        public Boolean IsStarted {
            get {
                return isStarted;
            }
        }

        internal MethodCallProcessingQueue (ISemsObjectFactory factory) {
            if (factory == null) {
                throw new ArgumentNullException("factory");
            }

            trace = factory.CreateISemsTrace();
            log = factory.SemsLog;
            registry = factory.RegistryAccess;

            queueProcessing = new Queue<MethodCallInfo>();
            
            eventThreadIsRunning = new ManualResetEvent(false);
            eventThreadIsWaiting = new ManualResetEvent(false);

            // Starts signalled because a new queue holds no calls.
            eventQueueIsEmpty = new ManualResetEvent(true);

            threadProcessing = new Thread(ThreadForQueueProcessing);
            // A background thread does not keep the process alive on its own.
            threadProcessing.IsBackground = true;
            threadProcessing.Name = ThreadName;
            threadProcessing.Start();

            // Blocks until the worker has reached its first wait, so the thread is parked before
            // the constructor returns.
            eventThreadIsWaiting.WaitOne();

            QueueLengthLimit = DefaultQueueLengthLimit;
            // A limit of 0 would make the full-queue branch run even on an empty queue, so 0 is
            // replaced by 1000; any other value is used as read.
            QueueLengthLimit = registry.GetDwordEntry(SemsProcessingQueueLengthLimitKeyName, DefaultQueueLengthLimit);
            if (QueueLengthLimit == 0) {
                QueueLengthLimit = DefaultQueueLengthLimit;
            }

            trace.WriteLine(
                SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                "MethodCallProcessingQueue successfully created using queue length limit of {0}.", QueueLengthLimit);
        }        

        /// <summary>
        /// Queues a call to the public instance method name on obj with args. The call runs later
        /// on the worker, so its return value and any exception never reach this caller. A null obj
        /// or name throws, and so does use after disposal.
        /// </summary>
        public void AddMethod (Object obj, String name, Object[] args) {
            AssertDisposed();

            if (obj == null) {
                throw new ArgumentNullException("obj");
            }

            if (name == null) {
                throw new ArgumentNullException("method");
            }
        
            var mci = new MethodCallInfo (obj, name, args);

            lock (queueProcessing) {
                // Example: with a limit of 1000 and 1000 calls queued, the oldest call is removed
                // and traced, the counter rises, and the new call is added, leaving the length at
                // 1000.
                if (queueProcessing.Count >= QueueLengthLimit)
                {
                    methodsDroppedDueToFullQueue++;
                    var mciToDrop = queueProcessing.Dequeue();

                    trace.WriteLine(
                        SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                        "WARNING - {0} dropped as queue length exceeded tolerance limit of {1}.", 
                        mciToDrop.ToString(), QueueLengthLimit);

                    if (!haveLoggedQueueLengthExceed) {
                        haveLoggedQueueLengthExceed = true;
                        log.LogWarning(LogId.MethodProcessingQueueLengthLimitExceeded, QueueLengthLimit);
                    }
                }

                queueProcessing.Enqueue (mci);
                // Reset under the same lock the worker uses to set it, so a waiter on
                // EmptyQueueWaitHandle is not released while this call is pending.
                eventQueueIsEmpty.Reset();
                // Releases the worker only if Start has been called.
                SetThreadIsRunningEventToCorrectState();
            }

            trace.WriteLine(
                SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated, 
                "AddMethod called (queue length is now {0} items) for {1}.", queueProcessing.Count, mci.ToString());
        }

        public Int32 QueueLength {
            get {
                return queueProcessing.Count;
            }
        }

        /// <summary>
        /// Enables processing; if calls are already queued, the worker is released at once.
        /// </summary>
        public void Start() {
            trace.WriteLine(
                SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                "Start called.");
            isStarted = true;
            SetThreadIsRunningEventToCorrectState();
        }

        /// <summary>
        /// The worker finishes any call in progress and then blocks at its next wait, because the
        /// running event is now reset; queued calls stay queued.
        /// </summary>
        public void Stop() {
            trace.WriteLine(
                SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                "Stop called.");
            isStarted = false;
            SetThreadIsRunningEventToCorrectState();
        }

        /// <summary>
        /// Set when the worker finds the queue empty after a call, and on disposal; each AddMethod
        /// resets it.
        /// </summary>
        public WaitHandle EmptyQueueWaitHandle {
            get {
                return eventQueueIsEmpty;
            }
        }

        /// <summary>
        /// Set while the worker is parked at its wait, and reset as soon as it is released.
        /// </summary>
        public WaitHandle ThreadWaitingWaitHandle {
            get {
                return eventThreadIsWaiting;
            }
        }

        /// <summary>
        /// A snapshot of whether the worker is in a wait, sleep or join state, such as blocking on
        /// the running event.
        /// </summary>
        public Boolean IsThreadSuspended() {
            return ((threadProcessing.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0);
        }

        public uint MethodsDroppedDueToQueueLengthLimit {
            get {
                return methodsDroppedDueToFullQueue;
            }
        }

        /// <summary>
        /// Throws once Dispose has begun; only AddMethod calls it.
        /// </summary>
        private void AssertDisposed() {
            if (isDisposed) {
                throw new ObjectDisposedException (ToString());
            }
        }

        /// <summary>
        /// Worker loop: signal that it is waiting and block until released, take one call under the
        /// lock, then invoke it outside the lock so AddMethod is not held up during the call, and
        /// afterwards update the empty and recovery state.
        /// </summary>
        private void ThreadForQueueProcessing () {
            while (! isDisposed) {
                trace.WriteLine(
                    SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                    "Entering wait processing trigger set to '{1}' with start '{0}'.", isStarted, eventThreadIsRunning.ToString());
                // SignalAndWait sets the waiting event and begins waiting on the running event as
                // one step, so an observer that sees the waiting signal knows the worker is at its
                // wait.
                WaitHandle.SignalAndWait (eventThreadIsWaiting, eventThreadIsRunning);

                eventThreadIsWaiting.Reset();

                // Checked again because Dispose releases the wait even when the queue is empty,
                // where Dequeue would throw.
                if (!isDisposed) {
                    MethodCallInfo mci;

                    lock (queueProcessing) {
                        mci = queueProcessing.Dequeue ();
                        // Re-evaluated after the dequeue so the worker blocks on its next pass
                        // once the queue is empty or Stop has been called.
                        SetThreadIsRunningEventToCorrectState();                        
                    }

                    try {
                        trace.WriteLine(
                            SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated, 
                            "Calling {0}.", mci.ToString());
                        // Only public instance methods are bound, and the result is discarded. An
                        // exception thrown by the target arrives wrapped in
                        // TargetInvocationException and is traced, so the worker keeps running.
                        mci.Obj.GetType().InvokeMember(mci.MethodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, mci.Obj, mci.Args, CultureInfo.CurrentCulture);                        
                    } 
                    catch (TargetInvocationException tie) {
                        trace.WriteLine(
                            SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated, 
                            "{0} has resulted in exception:\n{1}.", mci.ToString(), tie.InnerException.ToString());
                    }

                    lock (queueProcessing) {
                        var queueLength = (uint)queueProcessing.Count;

                        trace.WriteLine(
                            SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                            "Queue length is now {0} items long.", queueLength);

                        // Example: after the last call runs, Count is 0, so the empty event is set
                        // and the recovery check is skipped on this pass.
                        if (queueLength == 0) {
                            eventQueueIsEmpty.Set();
                            continue;
                        }

                        // Example: with a limit of 1000, the recovery warning is logged once the
                        // length after a call is 900 or less.
                        if ((haveLoggedQueueLengthExceed) && (queueLength <= (QueueLengthLimit * 0.9))) {
                            haveLoggedQueueLengthExceed = false;
                            log.LogWarning(LogId.MethodProcessingQueueLengthLimitRecovered);
                        }                        
                    }
                }
            }
        }

        /// <summary>
        /// Sets the running event exactly when started and non-empty; AddMethod, the worker's
        /// dequeue, Start and Stop all call it after changing either condition. The lock is
        /// re-entrant, so callers already holding it can call in.
        /// </summary>
        private void SetThreadIsRunningEventToCorrectState() {
            lock (queueProcessing) {
                if (isStarted && (QueueLength > 0))
                {
                    eventThreadIsRunning.Set();
                }
                else
                {
                    eventThreadIsRunning.Reset();
                }               
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the worker and closes the events; a repeated call only traces.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposed)
            {
                trace.WriteLine(
                    SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                    "Ignoring repeated dispose of MethodCallProcessingQueue.");

                return;
            }

            trace.WriteLine(
                SemsTraceComponent.MethodCallQueueProcessing, SemsTraceMetric.NotMetricRelated,
                "Disposing MethodCallProcessingQueue.");

            // Set before the worker is released, so on waking it sees the flag and exits instead
            // of dequeuing.
            isDisposed = true;

            // Releases the worker's wait; if the worker is in the middle of a call, the Join below
            // waits for that call to return.
            eventThreadIsRunning.Set();
            // Releases anyone waiting on EmptyQueueWaitHandle even if calls remain.
            eventQueueIsEmpty.Set();

            // Wait for the thread to complete
            threadProcessing.Join();

            // Close the events
            eventThreadIsRunning.Close();
            // Calls still queued are discarded without being run.
            queueProcessing.Clear();
            eventQueueIsEmpty.Close();
            eventThreadIsWaiting.Close();

        }
    }
}
