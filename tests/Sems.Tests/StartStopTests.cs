/*
 * Starts and stops SEMS in the test process, and once as a separate program, checking the outcome
 * through the event log, the running event, the COM class registration and the recording plugin's
 * static counters. Most tests call Reset, change the plugins registry key, and then construct
 * SemsHost directly, so startup sees the edited registry. The cases cover a plugin that cannot
 * load, a plugin key that cannot be opened, a missing plugins key, no loadable plugin, and an
 * assembly holding two plugin classes. RunProgram and WriteAssemblyWithTwoPlugins are helpers that
 * launch Sems.exe under mono and emit that two-class assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.Logging;
using Xunit;

namespace Obrotro.Euem.Sems.Tests
{
    /// <summary>
    /// Jobs 1 and 2: starting and stopping SEMS.
    /// </summary>
    public class StartStopTests
    {
        [Fact]
        public void StartLoadsThePluginsRegistersTheComObjectAndSetsTheRunningEvent()
        {
            SemsHost.Reset();
            // An entry whose file does not exist produces the first PluginLoaderFailed.
            SemsHost.SetValue(SemsHost.PluginsKey + @"\Missing", "AssemblyFile", "/nonexistent/Missing.dll");
            // Mono lists this folder as a subkey, but opens subkeys by their lower-case name only
            string unopenable = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") + "/LocalMachine/software/obrotro/euem/plugins/Unopenable";
            // This folder appears in enumeration but cannot be opened, which produces the second
            // PluginLoaderFailed.
            Directory.CreateDirectory(unopenable);

            using (SemsHost host = new SemsHost())
            {
                // Removed once startup has finished, since it only has to exist while plugins are
                // enumerated; leaving it would affect later tests.
                Directory.Delete(unopenable);
                Assert.True(host.Started);
                // SEMS still starts because the Recorder entry loads; the two failures are logged
                // before the success.
                Assert.Equal(new[] { LogId.PluginLoaderFailed, LogId.PluginLoaderFailed, LogId.SemsStartedSuccessfully }, SemsHost.Logged());
                Assert.NotNull(RecordingPlugin.Setting);
                Assert.IsAssignableFrom<ISemsService>(SemsHost.Service);
                // OpenExisting throws if the named event does not exist, and WaitOne(0) tests its
                // signaled state without blocking.
                Assert.True(EventWaitHandle.OpenExisting(SemsController.RunningEventName).WaitOne(0));
            }
        }

        [Fact]
        public void StopDisposesThePluginsUnregistersTheComObjectAndResetsTheRunningEvent()
        {
            using (SemsHost host = SemsHost.Start())
            {
                // Stop is called explicitly so its effects can be checked before the host's
                // Dispose runs.
                host.Controller.Stop();

                Assert.Equal(1, RecordingPlugin.Disposed);
                // Index 0 holds the start message from SemsHost.Start.
                Assert.Equal(LogId.SemsStoppedSuccessfully, SemsHost.Logged()[1]);
                COMException e = Assert.Throws<COMException>(() => SemsHost.Service);
                Assert.Equal(ComClassFactoryRegistration.ClassNotRegistered, e.ErrorCode);
                Assert.False(EventWaitHandle.OpenExisting(SemsController.RunningEventName).WaitOne(0));
            }
        }

        [Fact]
        public void WithoutThePluginsKeySemsFailsToStart()
        {
            SemsHost.Reset();
            // Unlike WhenNoPluginLoadsSemsStops, the key itself is missing, and only
            // SemsFailedToStart is expected.
            Registry.LocalMachine.DeleteSubKeyTree(SemsHost.PluginsKey);

            using (SemsHost host = new SemsHost())
            {
                Assert.False(host.Started);
                Assert.Equal(new[] { LogId.SemsFailedToStart }, SemsHost.Logged());
            }
        }

        [Fact]
        public void WhenNoPluginLoadsSemsStops()
        {
            SemsHost.Reset();
            // Points the only entry at a nonexistent file, so no plugin loads even though the key
            // exists.
            SemsHost.SetValue(SemsHost.PluginsKey + @"\Recorder", "AssemblyFile", "/nonexistent/Recorder.dll");

            using (SemsHost host = new SemsHost())
            {
                Assert.False(host.Started);
                Assert.Equal(new[] { LogId.PluginLoaderFailed, LogId.SemsStoppedAsThereAreNoPlugins }, SemsHost.Logged());
                // The COM class must not be registered after this stop.
                Assert.Throws<COMException>(() => SemsHost.Service);
            }
        }

        [Fact]
        public void TwoPluginClassesInOneAssemblyLoadTheFirstAndLogTheDuplicate()
        {
            SemsHost.Reset();
            // Removes the Recorder entry so Twins is the only plugin entry.
            Registry.LocalMachine.DeleteSubKeyTree(SemsHost.PluginsKey + @"\Recorder");
            SemsHost.SetValue(SemsHost.PluginsKey + @"\Twins", "AssemblyFile", WriteAssemblyWithTwoPlugins());

            using (SemsHost host = new SemsHost())
            {
                Assert.True(host.Started);
                Assert.Equal(new[] { LogId.PluginLoaderDuplicate, LogId.SemsStartedSuccessfully }, SemsHost.Logged());
            }
            // Checked after the host is disposed: the two classes share RecordingPlugin's static
            // counter, and a count of 1 shows only one was loaded and disposed.
            Assert.Equal(1, RecordingPlugin.Disposed);
        }

        [Fact]
        public void TheProgramRunsWithTheExamplePluginUntilALineIsEntered()
        {
            SemsHost.Reset();
            Registry.LocalMachine.DeleteSubKeyTree(SemsHost.PluginsKey + @"\Recorder");
            string directory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            SemsHost.SetValue(SemsHost.PluginsKey + @"\Example", "AssemblyFile", Path.Combine(directory, "ExamplePlugin.dll"));

            // The newline on standard input is what ends the program's run.
            string output = RunProgram(directory, "\n");

            Assert.Contains("ExamplePlugin: initialized.", output);
            Assert.Contains("SEMS started", output);
            Assert.Contains("ExamplePlugin: disposed.", output);
            Assert.Equal(new[] { LogId.SemsStartedSuccessfully, LogId.SemsStoppedSuccessfully }, SemsHost.Logged());

            Registry.LocalMachine.DeleteSubKeyTree(SemsHost.PluginsKey + @"\Example");
            // With the Example entry gone, the plugins key is empty, and the program is expected
            // to report that it did not start and exit with code 1.
            Assert.Contains("SEMS did not start", RunProgram(directory, string.Empty, 1));
        }

        private static string RunProgram(string directory, string input, int exitCode = 0)
        {
            // Runs the built Sems.exe under mono as a separate process from its own folder, with
            // standard input and output redirected.
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(directory, "Sems.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = directory
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing standard input sends end-of-input after the given text.
                process.StandardInput.Close();
                // Reads all output before waiting for exit, so a full output pipe cannot block the
                // child while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                // Passes the output as the failure message, so a wrong exit code shows what the
                // program printed.
                Assert.True(exitCode == process.ExitCode, output);
                return output;
            }
        }

        /// <summary>
        /// Writes an assembly holding two classes that derive from RecordingPlugin.
        /// </summary>
        private static string WriteAssemblyWithTwoPlugins()
        {
            // A new folder per call, named with a fresh Guid, so repeated runs never collide with
            // an existing Twins.dll.
            string directory = Path.Combine(Path.GetTempPath(), "sems-twins-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Twins"), AssemblyBuilderAccess.Save, directory);
            ModuleBuilder module = assembly.DefineDynamicModule("Twins", "Twins.dll");
            foreach (string name in new[] { "FirstTwin", "SecondTwin" })
            {
                // Each derived type inherits RecordingPlugin's explicit ISemsPublishPlugin
                // implementation, so both qualify as plugin classes in one assembly.
                module.DefineType(name, TypeAttributes.Public | TypeAttributes.Class, typeof(RecordingPlugin)).CreateType();
            }
            assembly.Save("Twins.dll");
            // The path returned is the one registered as the Twins entry's AssemblyFile.
            return Path.Combine(directory, "Twins.dll");
        }
    }
}
