/*
 * Event-argument type for session disconnection that adds no data beyond EventArgs.
 */
using System;

namespace Obrotro.Euem.Sems.Library
{
    internal class SemsSessionDisconnectionNotificationEventArgs : EventArgs
    {
    }
}
