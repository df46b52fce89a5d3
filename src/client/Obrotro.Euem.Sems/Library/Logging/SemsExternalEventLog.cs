using System.Diagnostics;

namespace Obrotro.Euem.Sems.Library.Logging
{
    /// <summary>
    /// Writes SEMS events to the Application event log under the SEMS event source.
    /// </summary>
    internal class SemsExternalEventLog : ISemsExternalEventLog
    {
        /// <summary>
        /// The event source SEMS writes its events under.
        /// </summary>
        public const string EventSource = "SEMS";

        public void WriteEvent(long instanceId, object[] values, EventLogEntryType type)
        {
            EventLog.WriteEvent(EventSource, new EventInstance(instanceId, 0, type), values);
        }
    }
}
