/*
 * Drives the per-session performance metrics through the service as a COM client would, then
 * checks the events that the recording plugin receives and the settings handed to the callback.
 * SMC samples, policy values and the registry settings are written to the registry before the
 * calls that read them. Queued calls are awaited with host.Drain or RecordingPlugin.WaitFor before
 * asserting. Unresponsive applications get their process paths from processes reported to the
 * notification device once the process tree has settled.
 */
using System;
using System.Linq;
using System.Threading;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Xunit;

namespace Obrotro.Euem.Sems.Tests
{
    /// <summary>
    /// Jobs 3, 4 and 5: ICA roundtrip, auto-reconnects and unresponsive applications, and the settings they rest on.
    /// </summary>
    public class PerformanceMetricsTests
    {
        /// <summary>
        /// Session id shared by most tests; SetSmc writes under this id, so a metrics object for
        /// another id would read other values.
        /// </summary>
        private const int Session = 1;

        /// <summary>
        /// Writes the Latency and OutputBandwidth values that SmcSession.Refresh reads from the
        /// session's Smc key; the other SMC values stay as they are.
        /// </summary>
        private static void SetSmc(int latency, int outputBandwidth)
        {
            SemsHost.SetValue(SemsHost.SessionKey + Session + @"\Smc", "Latency", latency);
            SemsHost.SetValue(SemsHost.SessionKey + Session + @"\Smc", "OutputBandwidth", outputBandwidth);
        }

        [Fact]
        public void RoundtripPublishesTheSmcSampleOfTheNotificationAndTheFrameDurations()
        {
            using (SemsHost host = SemsHost.Start())
            {
                RecordingCallback callback = new RecordingCallback();
                IPerformanceMetrics metrics = SemsHost.Service.PerformanceMetrics(Session, callback);
                Assert.Equal(15u, callback.IcaRoundtripPeriod);
                Assert.Equal(0u, callback.UnresponsiveApplicationCheckPeriod);
                Assert.False(callback.MeasureWhenIdle);

                // This sample is in place when the notification for sequence 7 is handled; Drain
                // makes sure that handling is done before the sample changes.
                SetSmc(40, 2000);
                metrics.NotifyIcaRoundtripMeasurement(Session, 7);
                host.Drain();
                // The later sample (99, 9999) must not appear in the event: the test expects
                // latency 40 and bandwidth 2000, taken at notification time and not when the
                // result arrives.
                SetSmc(99, 9999);
                // With the frame array {0, 11, 3, 14}, the event is expected to carry 11 as
                // first-draw and 14 as send duration, and no cut duration.
                metrics.RecordIcaRoundtripResult(Session, 120, 7, new[] { 0, 11, 3, 14 });

                SemsRoundtripEventArgs e = RecordingPlugin.WaitFor<SemsRoundtripEventArgs>();
                Assert.Equal((uint)Session, e.SessionId);
                Assert.Equal(120, e.RoundtripTimeInMS);
                Assert.Equal(40, e.NetworkLatencyInMS);
                Assert.Equal(2000u, e.OutputBandwidthAvailable);
                Assert.Equal(11, e.FrameFirstDrawDuration);
                Assert.Equal(14, e.FrameSendDuration);
                Assert.Null(e.FrameCutDuration);
            }
        }

        [Fact]
        public void ReusedAndSkippedSequenceNumbersPublishUnavailableAndAMismatchPublishesNothing()
        {
            using (SemsHost host = SemsHost.Start())
            {
                IPerformanceMetrics metrics = SemsHost.Service.PerformanceMetrics(Session, new RecordingCallback());
                // Notifications 1, 1, 2 and 3 each arrive while an earlier one is still
                // unanswered, so the expected event list starts with three -1 (unavailable)
                // roundtrip times.
                metrics.NotifyIcaRoundtripMeasurement(Session, 1);
                metrics.NotifyIcaRoundtripMeasurement(Session, 1);
                metrics.NotifyIcaRoundtripMeasurement(Session, 2);
                metrics.NotifyIcaRoundtripMeasurement(Session, 3);
                // Only this result matches the pending sequence 3 and gives 50; sequence 9 and the
                // result for another session publish nothing.
                metrics.RecordIcaRoundtripResult(Session, 50, 3, null);
                metrics.RecordIcaRoundtripResult(Session, 60, 9, null);
                metrics.RecordIcaRoundtripResult(Session + 1, 70, 3, null);
                host.Drain();

                Assert.Equal(new[] { -1, -1, -1, 50 }, RecordingPlugin.Received<SemsRoundtripEventArgs>().Select(e => e.RoundtripTimeInMS));
            }
        }

        [Fact]
        public void RoundtripSettingsComeFromThePolicyWithinTheirBounds()
        {
            using (SemsHost host = SemsHost.Start())
            {
                // Cases, as (enabled, period, expected period): disabled gives 0; 0 and 3601 fall
                // outside the bounds and give the default 15; 30 is kept; -1 is expected to give
                // 0.
                var cases = new (int enabled, int period, uint expected)[] { (0, 30, 0u), (1, 0, 15u), (1, 3601, 15u), (1, 30, 30u), (1, -1, 0u) };
                // Each case uses its own session id, starting at 10. MonitoringSettings reads the
                // policy key on every access, so the new values apply without a restart.
                int session = 10;
                foreach (var c in cases)
                {
                    SemsHost.SetValue(SemsHost.PolicyKey, "IcaRoundTripCheckEnabled", c.enabled);
                    SemsHost.SetValue(SemsHost.PolicyKey, "IcaRoundTripCheckPeriod", c.period);
                    // WhenIdle is set to the same value as Enabled, so MeasureWhenIdle is expected
                    // to be true exactly when enabled is 1.
                    SemsHost.SetValue(SemsHost.PolicyKey, "IcaRoundTripCheckWhenIdle", c.enabled);
                    RecordingCallback callback = new RecordingCallback();
                    SemsHost.Service.PerformanceMetrics(session++, callback);
                    Assert.Equal(c.expected, callback.IcaRoundtripPeriod);
                    Assert.Equal(c.enabled == 1, callback.MeasureWhenIdle);
                }
            }
        }

        [Fact]
        public void UnresponsiveCheckAndLaunchTimeLimitComeFromTheRegistryWithinTheirBounds()
        {
            // Cases, as (value, unresponsive period, launch limit): unset, 0 and 3601 give 0 and
            // the 600 default; 60 is kept for both; -1 gives 0 for both.
            var cases = new (int? value, uint unresponsive, uint launch)[] { (null, 0u, 600u), (0, 0u, 600u), (3601, 0u, 600u), (60, 60u, 60u), (-1, 0u, 0u) };
            foreach (var c in cases)
            {
                // Reset runs before the values are written and the host is built after them, so no
                // value carries over from the previous case.
                SemsHost.Reset();
                if (c.value != null)
                {
                    SemsHost.SetValue(SemsHost.EuemKey, PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodKeyName, c.value);
                    SemsHost.SetValue(SemsHost.EuemKey, ServerStartupTimesReceiver.ApplicationLaunchTimeoutKeyName, c.value);
                }
                using (SemsHost host = new SemsHost())
                {
                    RecordingCallback callback = new RecordingCallback();
                    SemsHost.Service.PerformanceMetrics(Session, callback);
                    // The same callback also takes the launch time limit, which comes through the
                    // server startup object's RegisterStartupCallback.
                    SemsHost.Service.ServerStartupMetrics(Session, "ICA-1").RegisterStartupCallback(callback);
                    Assert.Equal(c.unresponsive, callback.UnresponsiveApplicationCheckPeriod);
                    Assert.Equal(c.launch, callback.ApplicationLaunchTimeLimit);
                }
            }
        }

        [Fact]
        public void OnXenDesktopASecondRequestHandsTheSettingsToTheNewCallback()
        {
            SemsHost.Reset(xenDesktop: true);
            // The test expects 0 for the unresponsive check period even though 60 is written here.
            SemsHost.SetValue(SemsHost.EuemKey, PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodKeyName, 60);
            using (SemsHost host = new SemsHost())
            {
                IPerformanceMetrics first = SemsHost.Service.PerformanceMetrics(Session, new RecordingCallback());
                RecordingCallback second = new RecordingCallback();

                // On XenDesktop, a second request for the same session returns the existing object
                // and gives the settings to the new callback.
                Assert.Same(first, SemsHost.Service.PerformanceMetrics(Session, second));
                Assert.Equal(15u, second.IcaRoundtripPeriod);
                Assert.Equal(0u, second.UnresponsiveApplicationCheckPeriod);
                Assert.False(second.MeasureWhenIdle);
            }
        }

        [Fact]
        public void AutoreconnectsArePublishedAndASessionReconnectHoldsBackTheServerStartupEvent()
        {
            using (SemsHost host = SemsHost.Start())
            {
                IPerformanceMetrics metrics = SemsHost.Service.PerformanceMetrics(Session, new RecordingCallback());
                IServerStartupMetrics startup = SemsHost.Service.ServerStartupMetrics(Session, "ICA-1");
                ((ServerStartupTimesReceiver)startup).StartupTimesReconnectTimeoutMS = 300;

                // An INIT_COMPLETE metric is recorded first, so a server startup event would
                // become due 300 ms later if the reconnect did not hold it back.
                startup.RecordStartupMetric(StartupTests.INIT_COMPLETE, 100);
                metrics.RecordAutoreconnects(Session, 2, EUEMVDReconnectType.eRTSessionReconnect);

                SemsAutoreconnectEventArgs e = RecordingPlugin.WaitFor<SemsAutoreconnectEventArgs>();
                Assert.Equal(2, e.ReconnectCount);
                Assert.Equal(EUEMVDReconnectType.eRTSessionReconnect, e.ReconnectType);
                // Waits twice the 300 ms reconnect timeout before checking that no server startup
                // event came out.
                Thread.Sleep(600);
                Assert.Empty(RecordingPlugin.Received<SemsServerStartupTimesEventArgs>());
            }
        }

        [Fact]
        public void UnresponsiveApplicationCarriesTheProcessPathsMappedToDriveLetters()
        {
            using (SemsHost host = SemsHost.Start())
            {
                // ProcessStarted stores the path and queues a start record on every open
                // notification device; 100 is the parent of 101.
                ProcessNotificationDevice.ProcessStarted(100, 4, @"\Device\HarddiskVolume1\Windows\explorer.exe");
                ProcessNotificationDevice.ProcessStarted(101, 100, @"\Device\HarddiskVolume1\Apps\app.exe");
                // Waits until the tree has taken both records, so that process 101's ancestors are
                // known when its paths are looked up.
                SemsHost.ProcessTreeSettles();

                SemsHost.Service.PerformanceMetrics(Session, new RecordingCallback()).RecordUnresponsiveApplication(Session, 5, "App", 101, 1);

                SemsUnresponsiveApplicationEventArgs e = RecordingPlugin.WaitFor<SemsUnresponsiveApplicationEventArgs>();
                // The paths run from the process itself to its parent, each with its
                // HarddiskVolume1 device prefix replaced by C:.
                Assert.Equal(new[] { @"C:\Apps\app.exe", @"C:\Windows\explorer.exe" }, e.ProcessPaths);
                Assert.Equal(SemsUnresponsiveApplicationEventArgs.UnresponsiveState.InitialBlock, e.State);
                Assert.Equal(5, e.WindowCookie);
                Assert.Equal("App", e.WindowTitle);
            }
        }

        [Fact]
        public void UnresponsiveApplicationRejectsAnUnknownStateAndAMissingTitleUnlessUnblocked()
        {
            using (SemsHost host = SemsHost.Start())
            {
                IPerformanceMetrics metrics = SemsHost.Service.PerformanceMetrics(Session, new RecordingCallback());
                // State 3 is rejected, and state 2 with a null title is rejected, so no events
                // come from the first two calls.
                metrics.RecordUnresponsiveApplication(Session, 1, "App", 999, 3);
                metrics.RecordUnresponsiveApplication(Session, 2, null, 999, 2);
                // State 0 is accepted with a null title. Process 999 was never reported, so its
                // path list is just "<unknown>".
                metrics.RecordUnresponsiveApplication(Session, 3, null, 999, 0);
                host.Drain();

                SemsUnresponsiveApplicationEventArgs e = Assert.Single(RecordingPlugin.Received<SemsUnresponsiveApplicationEventArgs>());
                Assert.Equal(3, e.WindowCookie);
                Assert.Equal(new[] { "<unknown>" }, e.ProcessPaths);
            }
        }
    }
}
