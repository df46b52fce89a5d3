/*
 * Checks client startup, server startup and application launch metrics end to end. Values go in
 * through the COM service's startup interfaces and the simulated process notification device, and
 * tests read the published event args back from RecordingPlugin. The constants below are the
 * metric ids the tests send; each server duration is an end value minus its start value, with the
 * overall time measured from the session's registry ConnectTime. Some tests adjust timing, either
 * shortening the reconnect timeout or blocking a publish handler on a gate, to fix which event a
 * late metric falls into.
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
    /// Jobs 6, 7 and 8: client startup, server startup and application launch.
    /// </summary>
    public class StartupTests
    {
        // the server startup metric ids, as the session's components send them
        internal const int END_SCSD = 0, COSD = 1, CONSD = 2, CASD = 3, PLSD = 4, START_LSESD = 5, END_LSESD = 6, DMSD = 7, PCSD = 8,
            INIT_COMPLETE = 9, LAUNCH_REQUEST_TIME = 10, PNCOSD = 11, START_COSD = 12, END_COSD = 13, START_PLSD = 14, END_PLSD = 15,
            START_CASD = 16, END_CASD = 17;

        [Fact]
        public void ClientStartupTimesArePublishedAndMalformedPairsRejected()
        {
            using (SemsHost host = SemsHost.Start())
            {
                IClientStartupMetrics client = SemsHost.Service.ClientStartupMetrics(1);
                // Read as id/duration pairs: this odd-length array and the next one are expected
                // to be rejected, leaving two events from four calls.
                client.RecordClientStartupTimes(1, (int)ClientStartupLaunchType.PNA, null, true, "Notepad", new[] { 0, 1, 3 });
                client.RecordClientStartupTimes(1, (int)ClientStartupLaunchType.PNA, null, true, "Notepad", new[] { 13, 5 });
                // Id 0 with 100 is read back as SCD and id 12 with 40 as TRWD; AECD was not sent,
                // so it is null.
                client.RecordClientStartupTimes(1, (int)ClientStartupLaunchType.PNA, null, true, "Notepad", new[] { 0, 100, 12, 40 });
                client.RecordClientStartupTimes(1, (int)ClientStartupLaunchType.WI, string.Empty, false, "Paint", new int[0]);
                host.Drain();

                SemsClientStartupTimesEventArgs[] events = RecordingPlugin.Received<SemsClientStartupTimesEventArgs>().ToArray();
                Assert.Equal(2, events.Length);
                Assert.Equal("PNA", events[0].LaunchTypeName);
                Assert.True(events[0].IsSharedSession);
                Assert.Equal("Notepad", events[0].ApplicationName);
                Assert.Equal(100, events[0].GetDuration("SCD"));
                Assert.Equal(40, events[0].GetDuration("TRWD"));
                Assert.Null(events[0].GetDuration("AECD"));
                // The Paint call is expected to publish with the launch type name "Unknown".
                Assert.Equal("Unknown", events[1].LaunchTypeName);
            }
        }

        [Fact]
        public void ServerStartupPublishesTheDurationsAtInitComplete()
        {
            SemsHost.Reset();
            // ConnectTime is the base for the overall duration: INIT_COMPLETE 20000 minus 1000
            // gives the 19000 expected in Sssd.
            SemsHost.SetValue(SemsHost.SessionKey + @"1\Smc", "ConnectTime", 1000);
            using (SemsHost host = new SemsHost())
            {
                IServerStartupMetrics startup = SemsHost.Service.ServerStartupMetrics(1, "ICA-1");
                // Durations are end minus start: SCSD 1500-1000=500, CASD 2300-2000=300, COSD
                // 2600-1600=700, PLSD 3100-3000=100, LSESD 3250-3200=50. DMSD, PCSD, PNCOSD and
                // CONSD pass through unchanged.
                foreach (int[] metric in new[] {
                    new[] { END_SCSD, 1500 }, new[] { START_CASD, 2000 }, new[] { END_CASD, 2300 }, new[] { START_COSD, 1600 }, new[] { END_COSD, 2600 },
                    new[] { START_PLSD, 3000 }, new[] { END_PLSD, 3100 }, new[] { START_LSESD, 3200 }, new[] { END_LSESD, 3250 },
                    new[] { DMSD, 7 }, new[] { PCSD, 8 }, new[] { PNCOSD, 9 }, new[] { CONSD, 10 }, new[] { INIT_COMPLETE, 20000 } })
                {
                    startup.RecordStartupMetric(metric[0], (uint)metric[1]);
                }

                SemsServerStartupTimesEventArgs e = RecordingPlugin.WaitFor<SemsServerStartupTimesEventArgs>();
                Assert.Equal(1u, e.SessionId);
                Assert.Equal(500u, e.Scsd);
                Assert.Equal(300u, e.Casd);
                Assert.Equal(700u, e.Cosd);
                Assert.Equal(100u, e.Plsd);
                Assert.Equal(50u, e.Lsesd);
                Assert.Equal(new uint?[] { 7, 8, 9, 10, 19000 }, new[] { e.Dmsd, e.Pcsd, e.Pncosd, e.Consd, e.Sssd });
                Assert.NotNull(e.StartTime);
                Assert.NotNull(e.EndTime);
            }
        }

        [Fact]
        public void EndsWithoutStartsAreIgnoredAndAShortStartupWaitsForAReconnectBeforePublishing()
        {
            using (SemsHost host = SemsHost.Start())
            {
                ManualResetEvent publishing = new ManualResetEvent(false), gate = new ManualResetEvent(false);
                // This handler signals when publishing begins, then holds the publishing thread
                // for up to 5 s until the gate opens.
                host.Factory.EventPublisher.Register<SemsServerStartupTimesEventArgs>(delegate { publishing.Set(); gate.WaitOne(5000); });
                IServerStartupMetrics startup = SemsHost.Service.ServerStartupMetrics(1, "ICA-1");
                ((ServerStartupTimesReceiver)startup).StartupTimesReconnectTimeoutMS = 1000;
                // End values with no matching start are expected to leave their durations null.
                foreach (int metric in new[] { END_CASD, END_COSD, END_PLSD, END_LSESD })
                {
                    startup.RecordStartupMetric(metric, 50);
                }
                startup.RecordStartupMetric(INIT_COMPLETE, 100);
                host.Drain();
                // INIT_COMPLETE 100 is a short startup, so nothing is published yet while SEMS
                // waits for a reconnect.
                Assert.Empty(RecordingPlugin.Received<SemsServerStartupTimesEventArgs>());

                // a metric that arrives while the held event is being published belongs to the next event
                Assert.True(publishing.WaitOne(10000));
                // Sent while the first event is held in the handler, so it must go into the second
                // event.
                startup.RecordStartupMetric(PNCOSD, 9);
                // Gives the queued metric time to be processed before the gate releases the held
                // publish.
                Thread.Sleep(200);
                gate.Set();
                startup.RecordStartupMetric(INIT_COMPLETE, 20000);
                host.Drain();

                SemsServerStartupTimesEventArgs[] events = RecordingPlugin.Received<SemsServerStartupTimesEventArgs>().ToArray();
                // No ConnectTime is set here, and the expected Sssd equals the INIT_COMPLETE value
                // of 100.
                Assert.Equal(new uint?[] { null, null, null, null, 100 }, new[] { events[0].Casd, events[0].Cosd, events[0].Plsd, events[0].Lsesd, events[0].Sssd });
                Assert.Equal(new uint?[] { null, 9 }, events.Select(e => e.Pncosd));
            }
        }

        [Fact]
        public void AReconnectCarriesTheCollectedDataToTheReconnectedSession()
        {
            using (SemsHost host = SemsHost.Start())
            {
                IServerStartupMetrics first = SemsHost.Service.ServerStartupMetrics(1, "ICA-1");
                first.RecordStartupMetric(START_COSD, 100);
                first.RecordStartupMetric(END_COSD, 400);
                host.Drain();

                // The test expects session 2 on another winstation name to pick up what session 1
                // collected, and then to be found again under "ICA-1".
                IServerStartupMetrics reconnected = SemsHost.Service.ServerStartupMetrics(2, "ICA-2");
                Assert.Same(reconnected, SemsHost.Service.ServerStartupMetrics(2, "ICA-1"));
                reconnected.RecordStartupMetric(INIT_COMPLETE, 20000);

                SemsServerStartupTimesEventArgs e = RecordingPlugin.WaitFor<SemsServerStartupTimesEventArgs>();
                Assert.Equal(2u, e.SessionId);
                // The 300 comes from session 1's END_COSD 400 minus START_COSD 100, published
                // under session 2.
                Assert.Equal(300u, e.Cosd);
            }
        }

        [Fact]
        public void ApplicationLaunchReportsTheRootAndChildProcessesAndPublishesInputIdle()
        {
            using (SemsHost host = SemsHost.Start())
            {
                RecordingCallback callback = new RecordingCallback();
                IServerStartupMetrics startup = SemsHost.Service.ServerStartupMetrics(1, "ICA-1");
                startup.RegisterStartupCallback(callback);
                Assert.Equal(600u, callback.ApplicationLaunchTimeLimit);
                // Simulates the device reporting process 300 with parent 4; ProcessTreeSettles
                // gives the reader time to take it in before the launch is recorded.
                ProcessNotificationDevice.ProcessStarted(300, 4, @"\Device\HarddiskVolume1\Apps\app.exe");
                SemsHost.ProcessTreeSettles();

                startup.RecordStartupMetric(LAUNCH_REQUEST_TIME, (uint)Environment.TickCount);
                startup.RecordApplicationLaunchStart(300, "App", (uint)Environment.TickCount);
                uint cookie = callback.WaitForStarted(300).Item1;
                // A child of process 300 is expected to be reported with the root's cookie.
                ProcessNotificationDevice.ProcessStarted(301, 300, @"\Device\HarddiskVolume1\Apps\helper.exe");
                Assert.Equal(cookie, callback.WaitForStarted(301).Item1);
                startup.RecordProcessInputIdle(cookie, 300, (uint)Environment.TickCount);

                SemsApplicationLaunchEventArgs e = RecordingPlugin.WaitFor<SemsApplicationLaunchEventArgs>();
                Assert.Equal(cookie, e.Cookie);
                Assert.Equal(300u, e.ProcessId);
                Assert.Equal("App", e.ApplicationName);
                // Reset maps C: to \Device\HarddiskVolume1, so the device path is reported with
                // the C: drive letter.
                Assert.Equal(@"C:\Apps\app.exe", e.ProcessPath);
                Assert.NotNull(e.RequestTime);
                Assert.NotNull(e.ApplicationStartTime);
            }
        }

        [Fact]
        public void ExplorerStartedUnderUserinitInAKnownSessionIsReportedWithThePublishedName()
        {
            using (SemsHost host = SemsHost.Start())
            {
                ProcessNotificationDevice.ProcessStarted(500, 4, @"\Device\HarddiskVolume1\Windows\System32\userinit.exe");
                SemsHost.ProcessTreeSettles();
                // Ties userinit (process 500) to session 3, so its children can be traced to that
                // session.
                SemsHost.Service.SessionStatus(3).SetProcessSession(3, 500);
                host.Drain();
                // PublishedName is written before the startup-metrics object for session 3 is
                // created; the launch event is expected to carry it as the application name.
                SemsHost.SetValue(SemsHost.SessionKey + @"3\Connection", "PublishedName", "Desktop");
                RecordingCallback callback = new RecordingCallback();
                IServerStartupMetrics startup = SemsHost.Service.ServerStartupMetrics(3, "ICA-3");
                startup.RegisterStartupCallback(callback);

                // Explorer is reported with no RecordApplicationLaunchStart; its parent, userinit,
                // alone is expected to make SEMS treat it as a launch.
                ProcessNotificationDevice.ProcessStarted(501, 500, @"\Device\HarddiskVolume1\Windows\explorer.exe");
                uint cookie = callback.WaitForStarted(501).Item1;
                startup.RecordProcessInputIdle(cookie, 501, (uint)Environment.TickCount);

                SemsApplicationLaunchEventArgs e = RecordingPlugin.WaitFor<SemsApplicationLaunchEventArgs>();
                Assert.Equal(3u, e.SessionId);
                Assert.Equal("Desktop", e.ApplicationName);
                Assert.Equal(@"C:\Windows\explorer.exe", e.ProcessPath);
            }
        }
    }
}
