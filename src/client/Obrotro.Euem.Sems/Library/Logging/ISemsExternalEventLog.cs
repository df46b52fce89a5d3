/*
 * Declares a sink that writes one event-log entry from an id, values and an entry type.
 */
using System.Diagnostics;

namespace Obrotro.Euem.Sems.Library.Logging
{
	interface ISemsExternalEventLog
	{
		void WriteEvent(long instanceId, object[] values, EventLogEntryType type);
	}
}
