using System;
using System.Security.AccessControl;
using System.Threading;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Creates or opens the operating system's named events.
    /// </summary>
    internal class NamedEventSupport : INamedEventSupport
    {
        public EventWaitHandle OpenWindowsEvent(String lpName, EventWaitHandleSecurity eventSecurity)
        {
            bool createdNew;
            return new EventWaitHandle(false, EventResetMode.ManualReset, lpName, out createdNew, eventSecurity);
        }
    }
}
