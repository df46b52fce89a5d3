using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.Euem.Sems.Tests
{
    /// <summary>
    /// Runs SEMS in the test process as Program does, over the scratch registry and event log.
    /// </summary>
    internal sealed class SemsHost : IDisposable
    {
        /// <summary>
        /// The tests share this registry, the event log and RecordingPlugin's statics, which is why
        /// test parallelization is off for the assembly.
        /// </summary>
        public const string EuemKey = @"Software\Obrotro\EUEM";
        public const string PluginsKey = EuemKey + @"\Plugins";
        public const string PolicyKey = @"Software\Policies\Obrotro\ICA";
        public const string SessionKey = @"Software\Obrotro\Ica\Session\";

        public readonly SemsObjectFactory Factory;
        public readonly SemsController Controller;
        public readonly bool Started;

        /// <summary>
        /// Starts SEMS over the registry as it stands.
        /// </summary>
        public SemsHost()
        {
            this.Factory = Program.CreateObjectFactory();
            this.Controller = new SemsController(this.Factory, new NamedEventSupport());
            // Started records whether Program.Start succeeded; nothing here checks it.
            this.Started = Program.Start(this.Controller);
        }

        /// <summary>
        /// Empties the registry and the event log, then registers the recording plugin and drive C:.
        /// </summary>
        public static void Reset(bool xenDesktop = false)
        {
            foreach (string key in new[] { @"Software\Obrotro", @"Software\Policies\Obrotro", PathMapping.DosDevicesKeyName })
            {
                // With false, a missing key is no error.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            if (EventLog.Exists("Application"))
            {
                // This clears the whole Application log, so Logged sees only this test's entries.
                new EventLog("Application").Clear();
            }
            RecordingPlugin.Clear();

            SetValue(PluginsKey + @"\Recorder", "AssemblyFile", typeof(RecordingPlugin).Assembly.Location);
            // C: maps to HarddiskVolume1, which the path mapping and unresponsive application
            // tests rely on.
            SetValue(PathMapping.DosDevicesKeyName, "C:", @"\Device\HarddiskVolume1");
            if (xenDesktop)
            {
                // The empty PortICA key is all that xenDesktop adds.
                Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\PortICA").Close();
            }
        }

        /// <summary>
        /// Resets, then starts SEMS.
        /// </summary>
        public static SemsHost Start(bool xenDesktop = false)
        {
            Reset(xenDesktop);
            return new SemsHost();
        }

        public static void SetValue(string key, string name, object value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                // An int value is written as a DWORD and a string as a string value.
                k.SetValue(name, value);
            }
        }

        /// <summary>
        /// The SEMS COM object, got by its class id as a client would.
        /// </summary>
        public static ISemsService Service
        {
            // Each read goes through the class factory again, as a new client would.
            get { return (ISemsService)ComClassFactoryRegistration.CreateInstance(typeof(SemsComInstance).GUID); }
        }

        /// <summary>
        /// The SEMS events in the event log.
        /// </summary>
        public static IList<LogId> Logged()
        {
            // Only entries of the SEMS source are kept, with their InstanceId read as a LogId.
            return new EventLog("Application").Entries.Cast<EventLogEntry>()
                .Where(e => e.Source == SemsExternalEventLog.EventSource).Select(e => (LogId)e.InstanceId).ToList();
        }

        /// <summary>
        /// Waits until the queued COM calls have run.
        /// </summary>
        public void Drain()
        {
            // This fails if the queue does not empty within 10 s.
            Assert.True(this.Factory.SingletonIMethodCallProcessingQueue.EmptyQueueWaitHandle.WaitOne(10000));
        }

        /// <summary>
        /// Waits for the process notification reader to take in what the device reported.
        /// </summary>
        public static void ProcessTreeSettles()
        {
            // This is a fixed wait, since no signal tells when the reader is done.
            Thread.Sleep(300);
        }

        public void Dispose()
        {
            // Stop comes before Dispose, and the factory goes last because the controller was made
            // from it.
            this.Controller.Stop();
            this.Controller.Dispose();
            this.Factory.Dispose();
        }
    }
}
