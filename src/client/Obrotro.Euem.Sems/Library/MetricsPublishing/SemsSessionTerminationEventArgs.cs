using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
#pragma warning disable 1591
    /// <summary>
    /// Carries only the base timestamp and session IDs; termination adds no parameters of its own.
    /// </summary>
    [Serializable]
    internal class SemsSessionTerminationEventArgs : SemsMetricsPublishingEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the SemsSessionTerminationEventArgs class.
        /// </summary>
	    /// <param name="timestamp">The timestamp at which the termination became available.</param>
	    /// <param name="sessionId">The ICA session ID.</param>
	    protected internal SemsSessionTerminationEventArgs(DateTime timestamp, uint sessionId, string semsSessionId) :
		        base(timestamp, sessionId, semsSessionId)
        {

        }
    }
#pragma warning restore 1591
}
