/*
 * Uses a SemsProcessTree and a SemsProcessPathMapper built directly on a fresh object factory,
 * without the service. The first test feeds process additions, deaths and registrations in a fixed
 * order and compares every (cookie, child id) pair delivered against one expected list. The second
 * test maps device paths through PathMapping, which reads drive letters from the DosDevices
 * registry key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Euem.Sems.Library;
using Xunit;

namespace Obrotro.Euem.Sems.Tests
{
    /// <summary>
    /// The process tree and path mapping that application launches and unresponsive applications rest on.
    /// </summary>
    public class ProcessTreeTests
    {
        [Fact]
        public void ChildNotificationsReachRegisteredAncestorsAndFutureRegistrationsTakeEffectUnlessExpired()
        {
            SemsHost.Reset();
            using (SemsObjectFactory factory = Program.CreateObjectFactory())
            {
                SemsProcessTree tree = new SemsProcessTree(factory);
                List<Tuple<uint, uint>> notified = new List<Tuple<uint, uint>>();
                EventHandler<SemsNewChildProcessEventArgs> handler = (sender, e) => notified.Add(Tuple.Create(e.Cookie, e.ChildProcessId));

                tree.AddProcess(1, 0, "root");
                tree.AddProcess(2, 1, "child");
                // Process 1 already has child 2, so registering on 1 reports (10, 2) at once;
                // grandchild 3 then gives (10, 3).
                tree.RegisterForNewChildProcessNotification(10, 1, handler);
                tree.AddProcess(3, 2, "grandchild");
                // Process 5 does not exist yet, so this registration waits for it. Adding 5 itself
                // reports nothing, and its child 6 gives (20, 6).
                tree.RegisterForNewChildProcessNotification(20, 5, handler);
                tree.AddProcess(5, 0, "later");
                tree.AddProcess(6, 5, "later's child");
                tree.DeregisterForAllNewChildProcessNotification(10);
                // After deregistering cookie 10, the new child of process 1 is not reported.
                tree.AddProcess(4, 1, "child after deregistering");

                tree.AddProcess(11, 0, "launcher");
                tree.AddProcess(12, 11, "dead parent");
                tree.AddProcess(13, 12, "dead child");
                tree.AddProcess(14, 12, "surviving sibling");
                tree.ProcessDied(12);
                tree.ProcessDied(13);
                // Processes 12 and 13 are dead by now, so only the surviving descendant 14 is
                // reported, and later its child 15.
                tree.RegisterForNewChildProcessNotification(40, 11, handler);
                tree.AddProcess(15, 14, "sibling's child");

                tree.AddProcess(21, 0, "outer launch");
                tree.AddProcess(22, 21, "inner launch");
                tree.RegisterForNewChildProcessNotification(50, 21, handler);
                tree.RegisterForNewChildProcessNotification(60, 22, handler);
                // Cookie 50 has already reported 22. After cookie 50 is deregistered, process 23
                // is reported only to cookie 60 on its direct parent.
                tree.DeregisterForAllNewChildProcessNotification(50);
                tree.AddProcess(23, 22, "inner launch's child");

                // With a zero timeout and a 20 ms sleep, the registration for the not yet existing
                // process 7 has expired, so neither 7 nor 8 is reported.
                tree.FutureRegistrationTimeoutMs = 0;
                tree.RegisterForNewChildProcessNotification(30, 7, handler);
                Thread.Sleep(20);
                tree.AddProcess(7, 0, "too late");
                tree.AddProcess(8, 7, "too late's child");

                Assert.Equal(new[] { Tuple.Create(10u, 2u), Tuple.Create(10u, 3u), Tuple.Create(20u, 6u), Tuple.Create(40u, 14u), Tuple.Create(40u, 15u),
                    Tuple.Create(50u, 22u), Tuple.Create(60u, 23u) }, notified);
            }
        }

        [Fact]
        public void DevicePathsMapToDriveLettersAndNetworkPathsToUncPaths()
        {
            SemsHost.Reset();
            using (SemsObjectFactory factory = Program.CreateObjectFactory())
            {
                SemsProcessPathMapper mapper = new SemsProcessPathMapper(factory, new PathMapping());
                // Initialize is called before any MapPath.
                mapper.Initialize();

                Assert.Equal(@"C:\Windows\notepad.exe", mapper.MapPath(@"\Device\HarddiskVolume1\Windows\notepad.exe"));
                Assert.Equal(@"\\server\share\app.exe", mapper.MapPath(@"\Device\LanmanRedirector\server\share\app.exe"));
                // A volume with no drive letter and a path that is already a drive path both map
                // to null.
                Assert.Null(mapper.MapPath(@"\Device\HarddiskVolume9\app.exe"));
                Assert.Null(mapper.MapPath(@"C:\app.exe"));
            }
        }
    }
}
