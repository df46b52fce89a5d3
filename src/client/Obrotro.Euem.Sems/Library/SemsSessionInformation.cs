/*
 * Bundles one session's receivers, proxies, user name and identifiers, and ties the session's
 * activity object to the session manager. The constructor asks the factory for a session activity
 * and subscribes to its disconnection and termination events. Each event is forwarded to the
 * session manager with this session's numeric id. The receiver and proxy fields are public and are
 * not set by the constructor.
 */
using System;
using Obrotro.Euem.Sems.ComLibrary;

namespace Obrotro.Euem.Sems.Library
{
	/// <summary>
	/// A class to package the COM instances and other data related to maintaining
	/// a single session
	/// </summary>
	internal class SemsSessionInformation
	{
        // Member Variables
		public IPerformanceMetrics      perfMetricsReceiver;
        public ISessionStatus           sessionStatusReceiver = null;
		public IClientStartupMetrics    clientStartupMetricsReceiver;
		public IServerStartupReceiver   serverStartupMetricsReceiver;
		public IServerStartupMetrics    serverStartupMetricProxy;
		public ISessionActivityActivation      sessionActivity = null;
		public string                   WinstationName;
        public string                   userName;
        private readonly uint                   sessionId;
        private readonly ISessionManager        sessionManager;
        public readonly string                 semsSessionId;

        public SemsSessionInformation(uint sessionId, string userName, ISemsObjectFactory factory, ISessionManager sessionManager)
        {
            this.sessionActivity = factory.CreateSessionActivity();
            this.sessionActivity.SessionDisconnectionEventHandler += sessionDisconnectHandler;
            this.sessionActivity.SessionTerminationEventHandler += sessionTerminateHandler;

            this.sessionId = sessionId;
            this.sessionManager = sessionManager;
            this.userName = userName;
            // Joins the numeric session id with the timestamp's tick count, e.g. session 3 at
            // 638000000000000000 ticks gives "3:638000000000000000", so a reused session number
            // still gets a distinct id whenever the timestamp differs.
            this.semsSessionId = sessionId.ToString() + ":" + factory.TimestampSource.Timestamp.Ticks;
        }

        internal void sessionDisconnectHandler(object sender, EventArgs e)
        {
            sessionManager.DisconnectSession(sessionId);
        }

        internal void sessionTerminateHandler(object sender, EventArgs e)
        {
            sessionManager.TerminateSession(sessionId);
        }
	}
}
