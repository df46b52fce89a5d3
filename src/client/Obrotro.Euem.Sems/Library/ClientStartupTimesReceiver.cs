using System;
using System.Linq;
using Obrotro.Euem.Sems.Library.Tracing;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.MetricsPublishing;


namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// SEMS Component for receiving COM Interface calls from the Obrotro ICA Client startup.
    /// </summary>
    /// <remarks>
    /// The SEMS ICA Client startup COM Interface is provided by GPFXMonitoring, and is a marshalled by reference object. It functions as the
    /// target of COM calls from Desktop Viewer on a per-session basis, one session per SEMS COM component.
    /// This component creates SEMS events at the request of the COM interface as it is invoked by the ICA Client process.
    /// </remarks>
    internal class ClientStartupTimesReceiver : MarshalByRefObject, IClientStartupMetrics
    {
        #region Fields
        /// <summary>
        /// The SEMS trace functionality used by the instance of this class.
        /// </summary>
        private ISemsTrace trace;

        /// <summary>
        /// For obtaining high-resolution timestamps.
        /// </summary>
        private ITimestampSource timestampSource;

        private ISemsMetricsPublisher publisher; //The publisher synchronously distributes events to all registered clients.

        private string semsSessionId; //For tagging events produced with the session ID known to this class.
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes an instance of the ClientStartupTimesReceiver class, using the specified sems object factory.
        /// </summary>
        /// <remarks>
        /// Initializes its internal private fields using the sems object factory.
        /// </remarks>
        /// <param name="factory">
        /// The object factory for use in creating other objects required by this object.
        /// </param>
        /// <param name="publisher">
        /// The ISemsMetricsPublisher that ClientStartupTimesReceiver will use to emit SEMS Events whenever
        /// new Client Startup Times are recorded.
        /// </param>
        /// <param name="timestampSource">
        /// The ITimestampSource used to obtain the timestamps for the SEMS events.
        /// </param>
        /// <param name="semsSessionId">
        /// The semsSessionId allocated to the session this class is observing.
        /// </param>
        internal ClientStartupTimesReceiver(ISemsObjectFactory factory, ISemsMetricsPublisher publisher,
                                            ITimestampSource timestampSource, string semsSessionId)
        {
            // All four arguments are checked here, so the fields are never null afterwards and the
            // methods use them without further checks.
            if (factory == null)
                throw new ArgumentNullException("factory");
            if (publisher == null)
                throw new ArgumentNullException("publisher");
            if (timestampSource == null)
                throw new ArgumentNullException("timestampSource");
            if (semsSessionId == null)
                throw new ArgumentNullException("semsSessionId");
            
            // The factory is used only to create the trace and is not kept.
            this.trace = factory.CreateISemsTrace();
            this.timestampSource = timestampSource;
            this.publisher = publisher;
            this.semsSessionId = semsSessionId;
        }
        #endregion

        #region Methods - Internal comInterface
        /// <summary>
        /// SEMS COM interface
        /// </summary>
        #region IClientStartupMetrics members
        // Implementation of the component function required by the COM interface definition.
        
        public void RecordClientStartupTimes(int sessionId, int launchType, string launchTypeName, bool isSharedSession, string applicationName, int[] valuePairs)
        {
            // A negative sessionId makes Convert.ToUInt32 throw OverflowException. This happens
            // before tracing and outside the try, so it reaches the COM caller untraced.
            uint sessionIdValue = Convert.ToUInt32(sessionId);
            // A null name is derived from launchType. A value with no matching
            // ClientStartupLaunchType member yields its number as text, so 7 gives "7". An empty
            // name maps to Unknown instead.
            if (launchTypeName == null)
                launchTypeName = ((ClientStartupLaunchType)launchType).ToString();
            else if (launchTypeName.Length == 0)
                launchTypeName = ClientStartupLaunchType.Unknown.ToString();
            
            // The count treats valuePairs as flattened pairs, so an odd length is truncated: 7
            // entries report 3. A null array fails here, before anything is published.
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "RecordClientStartupTimes: session {0}, \"{1}\" launched by {2} {3}, with {4} time values",
                            sessionIdValue, applicationName, launchType,
                            isSharedSession ? "in a shared session" : "in a new session", valuePairs.Length / 2);

            try
            {
                SemsMetricsPublishingEventArgs eventArgs =
                    new SemsClientStartupTimesEventArgs(timestampSource.Timestamp, sessionIdValue, semsSessionId, launchTypeName,
                                                        isSharedSession, applicationName, valuePairs);
                publisher.Publish(this, eventArgs);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Only ArgumentOutOfRangeException is traced. The bare throw keeps its stack trace
                // for the COM caller. Other exceptions from building or publishing the event
                // propagate untraced.
                trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                                "ArgumentOutOfRangeException in event publication {0}", ex);
                throw;
            }
        }
        #endregion

        #endregion

    }
}
