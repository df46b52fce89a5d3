using System;
using System.Security.AccessControl;
using System.Threading;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Opens an existing named Windows event with the given security settings.
    /// </summary>
    internal interface INamedEventSupport
    {
        // This method may throw WaitHandleCannotBeOpenedException if the event doesn't exist
        EventWaitHandle OpenWindowsEvent(String lpName, EventWaitHandleSecurity eventSecurity);
    }
}
