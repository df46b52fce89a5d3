/*
 * Tests the queue that runs the COM calls on the per-session objects. A gated callback shows that
 * a queued call returns before its work runs on the processing thread, while
 * RegisterStartupCallback works on the caller's thread. A queue with a length limit of 2 is filled
 * before it starts, to show which calls are dropped and which log entries come out.
 */
using System.Collections.Generic;
using System.Threading;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Library.MethodCallProcessing;
using Xunit;

namespace Obrotro.Euem.Sems.Tests
{
    /// <summary>
    /// The "Method Call Processing" queue that serializes the COM calls on the per-session objects.
    /// </summary>
    public class QueueTests
    {
        /// <summary>
        /// Holds ProcessStarted until the test opens the gate, and notes whether it was open by then.
        /// </summary>
        private class GatedCallback : RecordingCallback
        {
            public readonly ManualResetEvent Gate = new ManualResetEvent(false);
            public bool GateWasOpen;

            /// <summary>
            /// Blocks the processing thread in ProcessStarted for up to 5 s and records whether the
            /// test opened the gate before the wait ended.
            /// </summary>
            public override void ProcessStarted(uint cookie, uint processId)
            {
                this.GateWasOpen = this.Gate.WaitOne(5000);
                base.ProcessStarted(cookie, processId);
            }
        }

        [Fact]
        public void ComCallsReturnBeforeTheyRunOnTheProcessingThreadButRegisterStartupCallbackRunsAtOnce()
        {
            using (SemsHost host = SemsHost.Start())
            {
                GatedCallback callback = new GatedCallback();
                IServerStartupMetrics startup = SemsHost.Service.ServerStartupMetrics(1, "ICA-1");
                startup.RegisterStartupCallback(callback);
                // RegisterStartupCallback hands the launch time limit on the test's own thread,
                // without going through the queue.
                Assert.Equal(Thread.CurrentThread.ManagedThreadId, callback.LaunchTimeLimitThread);

                startup.RecordApplicationLaunchStart(400, "App", 0);
                // The gate opens only after RecordApplicationLaunchStart has returned, so
                // GateWasOpen being true shows that the call returned before the callback ran.
                callback.Gate.Set();

                // The start of process 400 is reported from the thread named
                // MethodCallProcessingQueue.ThreadName.
                Assert.Equal(MethodCallProcessingQueue.ThreadName, callback.WaitForStarted(400).Item3);
                Assert.True(callback.GateWasOpen);
            }
        }

        [Fact]
        public void AFullQueueDropsTheOldestCallAndLogsOnceUntilItRecovers()
        {
            SemsHost.Reset();
            // The limit is written before the queue is built; 2 means the third and fourth calls
            // each push out the oldest queued call.
            SemsHost.SetValue(SemsHost.EuemKey, MethodCallProcessingQueue.SemsProcessingQueueLengthLimitKeyName, 2);
            using (SemsObjectFactory factory = Program.CreateObjectFactory())
            using (MethodCallProcessingQueue queue = new MethodCallProcessingQueue(factory))
            {
                List<int> calls = new List<int>();
                for (int i = 1; i <= 4; i++)
                {
                    queue.AddMethod(calls, "Add", new object[] { i });
                }
                // Four calls against a limit of 2 drop calls 1 and 2, but the limit-exceeded entry
                // is logged only once.
                Assert.Equal(2u, queue.MethodsDroppedDueToQueueLengthLimit);
                Assert.Equal(new[] { LogId.MethodProcessingQueueLengthLimitExceeded }, SemsHost.Logged());

                queue.Start();
                // Waits up to 10 s for the queue to empty. Only calls 3 and 4 run, and the
                // recovered entry follows once the queue is empty.
                Assert.True(queue.EmptyQueueWaitHandle.WaitOne(10000));
                Assert.Equal(new[] { 3, 4 }, calls);
                Assert.Equal(new[] { LogId.MethodProcessingQueueLengthLimitExceeded, LogId.MethodProcessingQueueLengthLimitRecovered }, SemsHost.Logged());
            }
        }
    }
}
