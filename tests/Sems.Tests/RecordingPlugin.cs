/*
 * Test doubles that capture what SEMS sends out. RecordingPlugin is loaded as a plugin: on
 * Initialize it subscribes to every SemsMetricsPublishingEventArgs and appends each event to a
 * static list. All instances and the test thread share that list; tests read it with Received or
 * block on WaitFor, and Clear empties it between tests. RecordingCallback is handed to SEMS as a
 * session component's callback and stores each setting it receives and every ProcessStarted
 * report. Both waiters hold the list's lock and Monitor.Wait in 100 ms steps until a 10 second
 * deadline, and each recorder pulses the monitor whenever it adds an entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Xunit;

namespace Obrotro.Euem.Sems.Tests
{
    /// <summary>
    /// The tests' SEMS plugin: records every event it receives.
    /// </summary>
    public class RecordingPlugin : ISemsPublishPlugin
    {
        /// <summary>
        /// Static, so events from every loaded instance, including subclasses built at run time,
        /// land in one list. It is also the lock and monitor object that Record, Received and
        /// WaitFor synchronize on.
        /// </summary>
        private static readonly List<SemsMetricsPublishingEventArgs> events = new List<SemsMetricsPublishingEventArgs>();

        private ISemsMetricsPublisher publisher;

        /// <summary>
        /// The value "Setting" of the plugin's own registry subkey, read at Initialize.
        /// </summary>
        internal static string Setting;

        /// <summary>
        /// Counts Dispose calls across all instances; Clear sets it back to zero.
        /// </summary>
        internal static int Disposed;

        void ISemsPublishPlugin.Initialize(ISemsMetricsPublisher publisher, ISemsRegistryAccessor config)
        {
            this.publisher = publisher;
            // The empty-string default makes Setting non-null after any Initialize, even when the
            // value is absent, while Clear sets it to null, so null means Initialize has not run
            // since the last Clear.
            Setting = config.GetStringEntry("Setting", string.Empty);
            publisher.Register<SemsMetricsPublishingEventArgs>(this.Record);
        }

        void IDisposable.Dispose()
        {
            this.publisher.Unregister<SemsMetricsPublishingEventArgs>(this.Record);
            Disposed++;
        }

        /// <summary>
        /// Can run on a publishing thread other than the test's; the lock keeps Add from racing the
        /// readers.
        /// </summary>
        private void Record(object sender, SemsMetricsPublishingEventArgs e)
        {
            lock (events)
            {
                events.Add(e);
                // Wakes any WaitFor blocked in Monitor.Wait so it rechecks at once instead of
                // after its 100 ms timeout.
                Monitor.PulseAll(events);
            }
        }

        /// <summary>
        /// Setting and Disposed are reset outside the lock because only the list is shared with
        /// Record.
        /// </summary>
        internal static void Clear()
        {
            lock (events)
            {
                events.Clear();
            }
            Setting = null;
            Disposed = 0;
        }

        /// <summary>
        /// The events of the type received so far.
        /// </summary>
        internal static IList<T> Received<T>() where T : SemsMetricsPublishingEventArgs
        {
            lock (events)
            {
                // ToList builds a snapshot under the lock, so the caller's list does not change as
                // later events arrive.
                return events.OfType<T>().ToList();
            }
        }

        /// <summary>
        /// Waits for an event of the type.
        /// </summary>
        internal static T WaitFor<T>() where T : SemsMetricsPublishingEventArgs
        {
            // Deadline for the whole wait; the 100 ms steps below only pace the rechecks.
            DateTime end = DateTime.Now.AddSeconds(10);
            lock (events)
            {
                while (!events.OfType<T>().Any())
                {
                    // Fails the test with the type's name once the deadline passes and nothing of
                    // type T has arrived.
                    Assert.True(DateTime.Now < end, "no " + typeof(T).Name + " arrived");
                    // Releases the lock while waiting and returns on a pulse or after 100 ms, so
                    // the deadline is rechecked even if no pulse comes.
                    Monitor.Wait(events, 100);
                }
                // Returns the earliest matching event, not the newest.
                return events.OfType<T>().First();
            }
        }
    }

    /// <summary>
    /// Records what SEMS tells a session's components through their callbacks.
    /// </summary>
    internal class RecordingCallback : ISemsPerformanceCallback, ISemsServerStartupCallback
    {
        /// <summary>
        /// The four settings are nullable so a test can tell a setter that was never called (null)
        /// from one called with zero or false.
        /// </summary>
        public uint? IcaRoundtripPeriod;
        public uint? UnresponsiveApplicationCheckPeriod;
        public bool? MeasureWhenIdle;
        public uint? ApplicationLaunchTimeLimit;
        /// <summary>
        /// Holds the managed thread id that SetApplicationLaunchTimeLimit ran on, so a test can
        /// check which thread delivered it.
        /// </summary>
        public int LaunchTimeLimitThread;

        /// <summary>
        /// The (cookie, process id) of each ProcessStarted, with the name of the thread it came on.
        /// </summary>
        public readonly List<Tuple<uint, uint, string>> Started = new List<Tuple<uint, uint, string>>();

        public void SetIcaRoundtripPeriod(uint period)
        {
            this.IcaRoundtripPeriod = period;
        }

        public void SetUnresponsiveApplicationCheckPeriod(uint period)
        {
            this.UnresponsiveApplicationCheckPeriod = period;
        }

        public void SetIcaRoundtripMeasureWhenIdle(bool measureWhenIdle)
        {
            this.MeasureWhenIdle = measureWhenIdle;
        }

        public void SetApplicationLaunchTimeLimit(uint limit)
        {
            this.ApplicationLaunchTimeLimit = limit;
            this.LaunchTimeLimitThread = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Virtual so a test subclass can override how a start report is handled.
        /// </summary>
        public virtual void ProcessStarted(uint cookie, uint processId)
        {
            lock (this.Started)
            {
                // Thread.Name is null for an unnamed thread, so Item3 may be null.
                this.Started.Add(Tuple.Create(cookie, processId, Thread.CurrentThread.Name));
                Monitor.PulseAll(this.Started);
            }
        }

        /// <summary>
        /// Waits for ProcessStarted of the process; returns its cookie and thread.
        /// </summary>
        public Tuple<uint, uint, string> WaitForStarted(uint processId)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            lock (this.Started)
            {
                // Matches on Item2, the process id; Item1 is the cookie SEMS assigned.
                while (!this.Started.Any(s => s.Item2 == processId))
                {
                    Assert.True(DateTime.Now < end, "process " + processId + " was not reported started");
                    Monitor.Wait(this.Started, 100);
                }
                // For a process reported more than once, the first report wins.
                return this.Started.First(s => s.Item2 == processId);
            }
        }
    }
}
