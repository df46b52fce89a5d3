using System;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// SEMS Component for receiving the COM Interface calls that report the status changes of a session.
    /// </summary>
    /// <remarks>
    /// It raises the session activity events that the other receivers of the session act on, publishes the
    /// termination of the session and ties processes to the session.
    /// </remarks>
    internal class SessionStatusReceiver : MarshalByRefObject, ISessionStatus
    {
        private readonly string semsSessionId;

        private readonly ISemsTrace trace;

        private readonly ISemsMetricsPublisher publisher;

        private readonly ITimestampSource timestampSource;

        private readonly ISessionActivityActivation sessionActivity;

        private readonly ISemsUserNameProvider userNameProvider;

        private readonly IProcessNotificationSupport processNotification;

        /// <summary>
        /// Initializes an instance of the SessionStatusReceiver class.
        /// </summary>
        /// <param name="semsSessionId">The SEMS session ID, for tagging the events published.</param>
        /// <param name="factory">The object factory.</param>
        /// <param name="publisher">The publisher of the termination event.</param>
        /// <param name="timestampSource">The source of the events' timestamps.</param>
        /// <param name="sessionActivity">The session activity whose events are raised.</param>
        /// <param name="userNameProvider">Provides the user name of the session.</param>
        /// <param name="processNotification">The process notification support that processes are tied to the session with.</param>
        internal SessionStatusReceiver(string semsSessionId, ISemsObjectFactory factory, ISemsMetricsPublisher publisher,
            ITimestampSource timestampSource, ISessionActivityActivation sessionActivity,
            ISemsUserNameProvider userNameProvider, IProcessNotificationSupport processNotification)
        {
            if (semsSessionId == null)
                throw new ArgumentNullException("semsSessionId");
            if (factory == null)
                throw new ArgumentNullException("factory");
            if (publisher == null)
                throw new ArgumentNullException("publisher");
            if (timestampSource == null)
                throw new ArgumentNullException("timestampSource");
            if (sessionActivity == null)
                throw new ArgumentNullException("sessionActivity");
            if (userNameProvider == null)
                throw new ArgumentNullException("userNameProvider");
            if (processNotification == null)
                throw new ArgumentNullException("processNotification");

            this.semsSessionId = semsSessionId;
            this.trace = factory.CreateISemsTrace();
            this.publisher = publisher;
            this.timestampSource = timestampSource;
            this.sessionActivity = sessionActivity;
            this.userNameProvider = userNameProvider;
            this.processNotification = processNotification;
        }

        #region ISessionStatus members

        public void ClientDisconnected(int sessionId, string winstationName)
        {
            this.trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated,
                "ClientDisconnected : session {0}, winstation {1}", sessionId, winstationName);

            this.sessionActivity.ClientDisconnected(this, winstationName);
        }

        public void SessionDisconnected(int sessionId)
        {
            this.trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated,
                "SessionDisconnected : session {0}", sessionId);

            this.sessionActivity.SessionDisconnected(this);
        }

        public void SessionTerminated(int sessionId)
        {
            uint sessionIdValue = Convert.ToUInt32(sessionId);

            this.trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated,
                "SessionTerminated : session {0} of user {1}", sessionId, this.userNameProvider.GetUserName(sessionIdValue));

            // first let the session's receivers flush what they hold, then tell the plugins
            this.sessionActivity.SessionTerminated(this);

            this.publisher.Publish(this, new SemsSessionTerminationEventArgs(this.timestampSource.Timestamp, sessionIdValue, this.semsSessionId));
        }

        public void SetProcessSession(int sessionId, uint processId)
        {
            this.trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                "SetProcessSession : process {0} runs in session {1}", processId, sessionId);

            this.processNotification.SetProcessSession(processId, Convert.ToUInt32(sessionId));
        }

        #endregion
    }
}
