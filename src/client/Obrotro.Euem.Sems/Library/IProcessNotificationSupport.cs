/*
 * Declares a disposable set of process services: finding a process's execution paths, starting and
 * stopping a device reader, requesting and suppressing new-child-process callbacks identified by a
 * cookie, and recording a process's session.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Euem.Sems.Library
{
    internal interface IProcessNotificationSupport : IDisposable
    {
        IList<string> GetProcessExecutionPaths(uint processId);

        string GetDirectProcessExecutionPath(uint processId);

        void StartDeviceReader();

        void StopDeviceReader();

        void RequestNewChildCallbacks(uint cookie, uint parentProcessId, EventHandler<SemsNewChildProcessEventArgs> newChildHandler);

        void SuppressNewChildCallbacks(uint cookie);

        void SetProcessSession(uint processId, uint sessionId);
    }
}
