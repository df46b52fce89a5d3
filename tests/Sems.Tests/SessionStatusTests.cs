/*
 * Drives the session-status interface through the COM service and checks what the recording plugin
 * receives. The first test interleaves roundtrip measurements with a client disconnect and a
 * termination, then checks the order of published events and that the session's objects are
 * discarded. The second test shows that a session disconnect frees the winstation name, so the
 * next session using that name gets a new startup-metrics object. Each test runs inside its own
 * SemsHost and calls Drain so queued COM calls have finished before it inspects results.
 */
using System;
using System.Linq;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Xunit;

namespace Obrotro.Euem.Sems.Tests
{
    /// <summary>
    /// Job 9: the session status a session's components report.
    /// </summary>
    public class SessionStatusTests
    {
        [Fact]
        public void ClientDisconnectFlushesAndTerminationPublishesAfterFlushingAndForgetsTheSession()
        {
            using (SemsHost host = SemsHost.Start())
            {
                IPerformanceMetrics metrics = SemsHost.Service.PerformanceMetrics(1, new RecordingCallback());
                ISessionStatus status = SemsHost.Service.SessionStatus(1);
                metrics.NotifyIcaRoundtripMeasurement(1, 1);
                // The test expects the disconnect to flush the pending roundtrip as one event
                // whose time is -1.
                status.ClientDisconnected(1, "ICA-1");
                host.Drain();
                Assert.Equal(-1, Assert.Single(RecordingPlugin.Received<SemsRoundtripEventArgs>()).RoundtripTimeInMS);

                metrics.NotifyIcaRoundtripMeasurement(1, 2);
                status.SessionTerminated(1);
                host.Drain();

                // Expected order: the flushed roundtrip, the second measurement flushed by the
                // termination, and then the termination event itself.
                SemsMetricsPublishingEventArgs[] events = RecordingPlugin.Received<SemsMetricsPublishingEventArgs>().ToArray();
                Assert.Equal(new[] { typeof(SemsRoundtripEventArgs), typeof(SemsRoundtripEventArgs), typeof(SemsSessionTerminationEventArgs) },
                    events.Select(e => e.GetType()));
                Assert.Equal(1u, events[2].SessionId);
                // A fresh object for session 1 shows the terminated session was forgotten.
                Assert.NotSame(status, SemsHost.Service.SessionStatus(1));
            }
        }

        [Fact]
        public void SessionDisconnectReleasesTheWinstationForTheNextSession()
        {
            using (SemsHost host = SemsHost.Start())
            {
                IServerStartupMetrics first = SemsHost.Service.ServerStartupMetrics(1, "ICA-1");
                SemsHost.Service.SessionStatus(1).SessionDisconnected(1);
                host.Drain();

                // Contrast with the reconnect test in StartupTests, where reusing a winstation
                // name yields the same object; here the disconnect released "ICA-1" first.
                IServerStartupMetrics next = SemsHost.Service.ServerStartupMetrics(2, "ICA-1");
                Assert.NotSame(first, next);
                next.RecordStartupMetric(StartupTests.INIT_COMPLETE, 20000);
                Assert.Equal(2u, RecordingPlugin.WaitFor<SemsServerStartupTimesEventArgs>().SessionId);
            }
        }
    }
}
