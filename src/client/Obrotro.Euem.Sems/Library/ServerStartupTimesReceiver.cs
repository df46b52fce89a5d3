/*
 * Collects the server-side timings of a session's startup and the timings of application launches
 * in that session, and publishes each as an event through the metrics publisher.
 * RecordStartupMetric receives numbered metric values, pairs START/END values into durations and
 * builds one stored startup event under storedEventLock; INIT_COMPLETE finishes that event and
 * publishes it at once or, when server startup was short, after a delay on a pool thread. Launches
 * are tracked per cookie from RecordApplicationLaunchStart through child-process notifications to
 * RecordProcessInputIdle, and these steps use the callback that RegisterStartupCallback stores.
 * Session activity events drop the stored event during a reconnect and release the SMC session.
 */
using System;
using System.Collections.Generic;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Obrotro.Euem.Sems.Library.MethodCallProcessing;
using Obrotro.Euem.Sems.Library.Tracing;
using System.Threading;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Acts as both the receiver of raw startup and launch notifications and the source of
    /// published startup metrics for one session; CopyData can carry partly gathered startup values
    /// over from another receiver.
    /// </summary>
    class ServerStartupTimesReceiver : MarshalByRefObject, IServerStartupReceiver, IServerStartupMetrics
    {
        /// <summary>
        /// Value handed to the callback when the launch time limit is turned off;
        /// GetLaunchTimeLimit maps ApplicationLaunchTimeoutDisableValue onto it.
        /// </summary>
        public const UInt32 ApplicationLaunchTimeoutClientDisableValue = 0;
        public const UInt32 ApplicationLaunchTimeoutLowestValueInSeconds = 1;
        public const UInt32 ApplicationLaunchTimeoutDefaultValueInSeconds = 600;
        public const UInt32 ApplicationLaunchTimeoutHighestValueInSeconds = 3600;
        /// <summary>
        /// UInt32.MaxValue, read from the registry or chosen for the product type that skips the
        /// registry, meaning no launch time limit; it is never passed on as it is.
        /// </summary>
        public const UInt32 ApplicationLaunchTimeoutDisableValue = 0xFFFFFFFF;

        public const string ApplicationLaunchTimeoutKeyName = "ApplicationLaunchTimeout";

        /// <summary>
        /// Shortest server startup, in milliseconds, that is published at once; shorter startups
        /// are held back by the difference.
        /// </summary>
        private const uint MinServerStartupMS = 10000;
        /// <summary>
        /// Working copy of the threshold, so StartupTimesReconnectTimeoutMS can change it without
        /// touching the constant.
        /// </summary>
        private uint minServerStartupMS = MinServerStartupMS;

        private readonly ISemsTrace trace;
        private readonly ITimestampSource timestampSource;
        private readonly ISemsMetricsPublisher publisher;
        private readonly IProcessNotificationSupport processNotification;

        private readonly string winstationName;
        private string semsSessionId;
        private UInt32 sessionId;

        /// <summary>
        /// Major OS version, read once per instance; only the CASD case uses it, to decide whether
        /// repeated CASD values are summed.
        /// </summary>
        int WinVer = Environment.OSVersion.Version.Major;     // Detect windows version

        /// <summary>
        /// Source of the client connect time; it is disposed on client disconnect or session
        /// termination and created again on demand by END_SCSD or INIT_COMPLETE.
        /// </summary>
        private ISmcSession smcSession = null;

        /// <summary>
        /// Set by RegisterStartupCallback and cleared by DeregisterStartupCallback; the launch
        /// methods call it without a null check, so a callback must be registered before any launch
        /// is recorded.
        /// </summary>
        private ISemsServerStartupCallback callback;

        private ISessionActivity sessionActivity;

        //
        // Construction and initialisation
        //

        // Object factory
        ISemsObjectFactory factory;

        /// <summary>
        /// Rejects every null reference argument up front, takes its trace from the factory, and
        /// subscribes to the session activity events that SessionTerminatedHandler later
        /// unsubscribes.
        /// </summary>
        internal ServerStartupTimesReceiver(ISemsObjectFactory factory, ISemsMetricsPublisher publisher,
                                            ITimestampSource timestampSource,
                                            ISessionActivity sessionActivity,
                                            IProcessNotificationSupport processNotification,
                                            UInt32 sessionId, string semsSessionId, string winstationName)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }
            if (publisher == null)
            {
                throw new ArgumentNullException("publisher");
            }
            if (timestampSource == null)
            {
                throw new ArgumentNullException("timestampSource");
            }
            if (sessionActivity == null)
            {
                throw new ArgumentNullException("sessionActivity");
            }
            if (processNotification == null)
            {
                throw new ArgumentNullException("processNotification");
            }
            if (winstationName == null)
            {
                throw new ArgumentNullException("winstationName");
            }
            if (semsSessionId == null)
            {
                throw new ArgumentNullException("semsSessionId");
            }

            this.factory = factory;
            this.trace = factory.CreateISemsTrace();
            this.timestampSource = timestampSource;
            this.publisher = publisher;
            this.processNotification = processNotification;
            this.sessionActivity = sessionActivity;
            this.sessionId = sessionId;
            this.semsSessionId = semsSessionId;
            this.winstationName = winstationName;

            // Only create an SMC session if we're on a platform that needs it, i.e. XenApp 5.
            if (ProductInformation.Product != ProductType.XenDesktop)
            {
                smcSession = factory.CreateSmcSession(sessionId);
            }

            // The collections are created before the handlers are subscribed, since a disconnect
            // handler runs against this object's state.
            storedLaunchRequestTimes = new Queue<uint>();
            currentActiveLaunches = new Dictionary<uint, LaunchInProgress>();

            this.sessionActivity.ClientDisconnectionEventHandler += ClientDisconnectionHandler;
            this.sessionActivity.SessionTerminationEventHandler += SessionTerminatedHandler;
            this.sessionActivity.SessionReconnectionEventHandler += SessionReconnectedHandler;
        }

        /// <summary>
        /// On a client disconnect, a startup event gathered while a reconnect was flagged is thrown
        /// away, the flag is reset, and the SMC session is released so that a later END_SCSD or
        /// INIT_COMPLETE reads a fresh connect time.
        /// </summary>
        internal void ClientDisconnectionHandler(Object sender, EventArgs e)
        {
            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                            "ClientDisconnectionHandler: called for session {0}", SessionId);
            lock (this.storedEventLock)
            {
                if (reconnectionInProgress)
                {
                    trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                                    "ClientDisconnectionHandler: discarding saved event due to reconnect status");
                    storedEvent = null;
                }
                reconnectionInProgress = false;
                if (smcSession != null)
                {
                    smcSession.Dispose();
                    smcSession = null;
                }
            }
        }

        /// <summary>
        /// Only sets the flag under the lock; publishEvent and ClientDisconnectionHandler check it
        /// to decide whether the stored event is dropped.
        /// </summary>
        internal void SessionReconnectedHandler(Object sender, EventArgs e)
        {
            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                            "SessionReconnectedHandler: Startup collection notified that a heavyweight reconnection is occuring.");
            lock (this.storedEventLock)
            {
                reconnectionInProgress = true;
            }
        }

        /// <summary>
        /// Detaches all three handlers so the activity source stops calling this instance, then
        /// releases the SMC session; unlike the other handlers it takes no lock.
        /// </summary>
        internal void SessionTerminatedHandler(Object sender, EventArgs e)
        {
            sessionActivity.ClientDisconnectionEventHandler -= ClientDisconnectionHandler;
            sessionActivity.SessionTerminationEventHandler -= SessionTerminatedHandler;
            sessionActivity.SessionReconnectionEventHandler -= SessionReconnectedHandler;

            if (smcSession != null)
            {
                smcSession.Dispose();
                smcSession = null;
            }
        }

        //
        // Startup metric collection
        //

        // Metrics can be stored and concatenated by type. 
        private UInt32? storedLsesd;
        /// <summary>
        /// Partial values held until INIT_COMPLETE: START_* fields keep a start mark, while
        /// storedCosd, storedCasd and storedEndScsd keep a finished value waiting to be moved into
        /// the event.
        /// </summary>
        private UInt32? storedCosd;
        private UInt32? storedStartCosd;
        private UInt32? storedCasd;
        private UInt32? storedStartCasd;
        private UInt32? storedPlsd;
        private UInt32? storedEndScsd;

        // Client disconnect events
        private UInt32 connectTime = 0;
        /// <summary>
        /// Set by a heavyweight reconnection and cleared by a client disconnect; while it is set,
        /// publishEvent discards instead of publishing.
        /// </summary>
        private bool reconnectionInProgress;

        // Private members to buffer launch requests ------------------------------
        private Queue<UInt32> storedLaunchRequestTimes;

        // Storage containing startup measurements
        private SemsServerStartupTimesEventArgs storedEvent = null;

        // Guards the stored measurements and the reconnect flag, which the delayed publishing thread,
        // the session activity handlers and the metric calls all touch
        private readonly object storedEventLock = new object();


        /// <summary>
        /// Creates the stored event on first use, so metric cases can set fields without checking
        /// for null; every caller holds storedEventLock.
        /// </summary>
        private SemsServerStartupTimesEventArgs startupTimesEvent
        {
            get
            {
                if (storedEvent == null)
                {
                    storedEvent = new SemsServerStartupTimesEventArgs(sessionId, semsSessionId);
                }
                return storedEvent;
            }
        }

        /// <summary>
        /// Publishes the stored startup event stamped with the current time, unless none exists or
        /// a reconnect is flagged; this is called either directly from INIT_COMPLETE or later from
        /// a pool thread.
        /// </summary>
        private void publishEvent()
        {
            lock (this.storedEventLock)
            {
                trace.WriteLine(SemsTraceComponent.MetricProcessing, SemsTraceMetric.Startup,
                                "publishEvent: stored event = {0}, reconnection = {1}", storedEvent, reconnectionInProgress);
                if ((storedEvent != null) && (!reconnectionInProgress))
                {
                    // Having all this info, make sure the event has a timestamp.
                    // Now time-stamp this event and send it to the SMF
                    storedEvent.Timestamp = timestampSource.Timestamp;

                    publisher.Publish(this, storedEvent);
                }
                // The stored event is cleared whether or not it was published, so the next metric
                // starts a new event and a discarded one is never sent later.
                storedEvent = null;
            }
        }

        // Manage ongoing launches, the entries are indexed by cookies
        private Dictionary<UInt32, LaunchInProgress> currentActiveLaunches;

        /// <summary>
        /// One application launch: a cookie, the root process, and every process of the launch that
        /// has not yet reported input idle.
        /// </summary>
        private class LaunchInProgress
        {
            private static object cookieLock = new object();
            /// <summary>
            /// Counter shared by all instances and guarded by the static lock, so cookies are
            /// unique across receivers, not just within one.
            /// </summary>
            private static UInt32 nextLaunchCookieValue;

            private UInt32 cookie;
            private UInt32 launchProcessId;
            private String applicationName;
            private DateTime creationTime;
            private DateTime? requestTime;
            /// <summary>
            /// Processes still awaiting input idle; the root process is added by the constructor
            /// and children by AddProcess.
            /// </summary>
            private List<UInt32> nonIdleProcesses;

            public UInt32 Cookie { get { return cookie; } }

            /// <summary>
            /// True once every process added to the launch has been removed by ProcessComplete.
            /// </summary>
            public bool IsCompleted { get { return nonIdleProcesses.Count == 0; } }

            public bool IsKnownProcess(UInt32 processId)
            {
                return (nonIdleProcesses.Contains(processId));
            }

            public LaunchInProgress(UInt32 processId, String name, DateTime creationTime, DateTime? requestTime)
            {
                lock (cookieLock)
                {
                    cookie = nextLaunchCookieValue++;
                }
                launchProcessId = processId;
                applicationName = name;
                this.creationTime = creationTime;
                this.requestTime = requestTime;
                nonIdleProcesses = new List<uint>();
                nonIdleProcesses.Add(processId);
            }

            public void AddProcess(UInt32 processId)
            {
                nonIdleProcesses.Add(processId);
            }

            /// <summary>
            /// Removes one process from the pending list and builds its launch event; the request
            /// time and idle time are passed through, while the app start time is filled only for
            /// the root process.
            /// </summary>
            public SemsApplicationLaunchEventArgs ProcessComplete(UInt32 sessionId, string semsSessionId,
                                                                  UInt32 processId, DateTime idleTime, DateTime publishTime,
                                                                  string processPath)
            {
                nonIdleProcesses.Remove(processId);

                DateTime? appStartTime = new DateTime?();
                // Children report a null start time, so only the root process event carries the
                // creation time of the launch.
                if (launchProcessId == processId)
                {
                    appStartTime = new DateTime?(creationTime);
                }

                return new SemsApplicationLaunchEventArgs(publishTime, sessionId, semsSessionId,
                                                          cookie, processId, applicationName, processPath,
                                                          requestTime, appStartTime, idleTime);
            }
        }

        /// <summary>
        /// This method puts the process into list of children currently servicing
        /// It is called from RecordApplicationLaunchStart
        /// </summary>
        private UInt32 InitLaunchCookieState(UInt32 launchProcessId, String applicationName, DateTime creationTime)
        {
            // Request times are queued in arrival order, so each new launch takes the oldest
            // stored request time; with none queued the launch keeps a null request time. Example:
            // request times 500 and 900 queued, then two launches: the first gets 500, the second
            // 900.
            DateTime? alreadyRequestedTime = new DateTime?();
            if (storedLaunchRequestTimes.Count > 0)
            {
                alreadyRequestedTime = new DateTime?(timestampSource.TimestampFor(storedLaunchRequestTimes.Dequeue()));
            }

            LaunchInProgress l = new LaunchInProgress(launchProcessId, applicationName, creationTime, alreadyRequestedTime);

            // Dictionary.Add throws on a key already present; the static counter gives each launch
            // a fresh cookie.
            currentActiveLaunches.Add(l.Cookie, l);

            return l.Cookie;
        }

        /// <summary>
        /// Handles one numbered startup metric under storedEventLock: plain values go straight into
        /// the event, START/END pairs become durations, and some values wait in stored fields until
        /// INIT_COMPLETE moves them into the event and publishes it.
        /// </summary>
        public void RecordStartupMetric(int metricId, UInt32 metricValue)
        {
            // The int is cast without a range check; a value that is not a member of the enum
            // reaches the default case and throws.
            ServerStartupMetric id = (ServerStartupMetric)metricId;

            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                          "ServerStartup: Session {0}, winstation {1}, received {2} for {3}",
                          sessionId, winstationName, metricValue, id);

            lock (this.storedEventLock)
            {
                switch (id)
                {
                    // For product types other than XenDesktop the connect time is read here, when
                    // the client connect value arrives; that connect time is later subtracted from
                    // this value to give SCSD.
                    case ServerStartupMetric.END_SCSD:
                        if (ProductInformation.Product != ProductType.XenDesktop)
                        {
                            if (smcSession == null)
                            {
                                smcSession = factory.CreateSmcSession(sessionId);
                            }
                            connectTime = smcSession.ConnectTime;
                        }

                        storedEndScsd = metricValue;

                        break;
                    // A direct COSD value and a START_COSD mark replace each other, so only the
                    // one received last decides what INIT_COMPLETE reports.
                    case ServerStartupMetric.COSD:
                        storedCosd = metricValue;
                        storedStartCosd = null;
                        break;
                    case ServerStartupMetric.START_COSD:
                        storedCosd = null;
                        storedStartCosd = metricValue;
                        break;
                    // COSD is the span between START_COSD and END_COSD less the CASD gathered so
                    // far. Example: start 5000, end 12000, stored CASD 3000 gives 12000 - 5000 -
                    // 3000 = 4000. Without CASD the raw span is kept and only traced.
                    case ServerStartupMetric.END_COSD:
                        if (storedStartCosd != null)
                        {
                            storedCosd = metricValue - storedStartCosd;
                            if (storedCasd != null)
                            {
                                storedCosd = storedCosd - storedCasd;
                            }
                            else
                            {
                                trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                                                "Couldn't report CASD because it is null. Reported COSD may be invalid.");
                            }
                        }
                        else
                        {
                            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                                            "Received END_COSD with no corresponding START_COSD");
                        }
                        break;

                    case ServerStartupMetric.PNCOSD:
                        // Append or update a PNCOSD metric
                        startupTimesEvent.Pncosd = metricValue;
                        break;

                    case ServerStartupMetric.CONSD:
                        startupTimesEvent.Consd = metricValue;
                        break;

                    // On an OS major version above 5 under the XenApp product type, each CASD
                    // value is added to a running total (200 then 300 gives 500); otherwise each
                    // value replaces the previous one.
                    case ServerStartupMetric.CASD:
                        if ((WinVer > 5) && (ProductInformation.Product == ProductType.XenApp))
                        {
                            // Windows 2008 supports multiple CASD metrics possible because of multiple CMD lines and/or concatenated CMD lines like userinit.
                            // Thus we need to combine those into one CASD metric based on the product only.

                            if (storedCasd == null)
                            {
                                storedCasd = 0;
                            }
                            storedCasd = storedCasd + metricValue;
                        }
                        else
                        {
                            // There are no reasons why there would be more than one CASD in XenDesktop windows 7 so far.
                            storedCasd = metricValue;
                        }
                        break;
                    // END_CASD replaces any CASD total with end minus start; the start mark stays
                    // until INIT_COMPLETE clears it.
                    case ServerStartupMetric.START_CASD:
                        storedStartCasd = metricValue;
                        break;

                    case ServerStartupMetric.END_CASD:
                        if (storedStartCasd != null)
                        {
                            storedCasd = metricValue - storedStartCasd;
                        }
                        else
                        {
                            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                                            "Received END_CASD with no corresponding START_CASD");
                        }
                        break;

                    // A direct PLSD value goes into the event at once and cancels any pending
                    // START_PLSD mark.
                    case ServerStartupMetric.PLSD:
                        startupTimesEvent.Plsd = metricValue;
                        storedPlsd = null;
                        break;

                    case ServerStartupMetric.START_PLSD:
                        storedPlsd = metricValue;
                        break;

                    // PLSD becomes end minus start and the mark is cleared, so a second END_PLSD
                    // without a new start is only traced. Example: start 4000, end 4500 gives 500.
                    case ServerStartupMetric.END_PLSD:
                        if (storedPlsd != null)
                        {
                            startupTimesEvent.Plsd = metricValue - storedPlsd;
                            storedPlsd = null;

                        }
                        else
                        {
                            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                                            "Received END_PLSD with no corresponding START_PLSD");
                        }
                        break;

                    case ServerStartupMetric.START_LSESD:
                        storedLsesd = metricValue;
                        break;

                    // Same pairing as PLSD: the LSESD duration goes straight into the event, and
                    // the start mark is used only once.
                    case ServerStartupMetric.END_LSESD:
                        if (storedLsesd != null)
                        {
                            startupTimesEvent.Lsesd = metricValue - storedLsesd;
                            storedLsesd = null;
                        }
                        else
                        {
                            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                                            "Received END_LSESD with no corresponding START_LSESD");
                        }
                        break;

                    case ServerStartupMetric.DMSD:
                        startupTimesEvent.Dmsd = metricValue;
                        break;

                    case ServerStartupMetric.PCSD:
                        startupTimesEvent.Pcsd = metricValue;
                        break;

                    // Closes the startup sequence: reads the connect time for the XenDesktop
                    // product type, moves the stored CASD, COSD and SCSD into the event, clears
                    // their start marks, sets the total server startup, then publishes now or
                    // later.
                    case ServerStartupMetric.INIT_COMPLETE:
                        if (ProductInformation.Product == ProductType.XenDesktop)
                        {
                            if (smcSession == null)
                            {
                                smcSession = factory.CreateSmcSession(sessionId);
                            }
                            connectTime = smcSession.ConnectTime;
                        }

                        // Moving a value clears its stored field, so the next startup sequence
                        // cannot reuse it.
                        if (storedCasd != null)
                        {
                            startupTimesEvent.Casd = storedCasd;
                            storedCasd = null;
                        }
                        else
                        {
                            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                                            "No calculated value of CASD is present");
                        }
                        storedStartCasd = null;

                        if (storedCosd != null)
                        {
                            startupTimesEvent.Cosd = storedCosd;
                            storedCosd = null;
                        }
                        else
                        {
                            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                                            "No calculated value of COSD is present");
                        }

                        storedStartCosd = null;

                        // SCSD is the stored client connect value minus the connect time, and the
                        // start time is the connect time as a timestamp. Example: connect time
                        // 1000 and END_SCSD 2500 give SCSD 1500.
                        if (storedEndScsd != null)
                        {
                            startupTimesEvent.Scsd = storedEndScsd - connectTime;
                            startupTimesEvent.StartTime = timestampSource.TimestampFor(connectTime);
                            storedEndScsd = null;
                        }
                        else
                        {
                            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                                            "No calculated value of SCSD is present");
                        }


                        // Total server startup runs from the connect time to this INIT_COMPLETE
                        // value; a connect time of 0 means it was never read, and the value is
                        // then measured from 0.
                        startupTimesEvent.Sssd = metricValue - connectTime;
                        startupTimesEvent.EndTime = timestampSource.TimestampFor(metricValue);

                        // The server is painting up for a very brief period after creation. Wish to delay the client
                        // startup event reporting, to see if the session is going to be reconnected. 
                        // Starts a timer and launches another thread when it
                        // has expired (publishes the event and waits for the results if it reconnects,
                        // or publishes it straight away if it doesn't). Note that when a user reconnects,
                        // our receiver objects are re-used for multiple sessions. This complicates
                        // the startup sequence.
                        if (startupTimesEvent.Sssd.Value < minServerStartupMS)
                        {
                            // Example: connect time 1000 and INIT_COMPLETE 7000 give SSSD 6000;
                            // with the 10000 ms threshold the event waits 4000 ms before
                            // publishEvent decides whether to send it.
                            uint delayInMs = minServerStartupMS - startupTimesEvent.Sssd.Value;
                            trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                                            "Delaying publishing of server startup event for {0}ms in case reconnecting", delayInMs);
                            // The wait runs on a pool thread so the lock is released at once;
                            // publishEvent takes the lock again and sees any reconnect flagged
                            // meanwhile.
                            ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep((int)delayInMs); publishEvent(); });
                        }
                        else
                        {
                            publishEvent();
                        }
                        break;

                    case ServerStartupMetric.LAUNCH_REQUEST_TIME:
                        // We might get launch request times arbitrarily before we ever get a callback.
                        // Don't want to create a callback for a fake cookie, so just store the time and
                        // consume it when we do get a launch notification.

                        storedLaunchRequestTimes.Enqueue(metricValue);
                        break;

                    // Reached for any id with no case here, including ints outside the enum.
                    default:
                        throw new ArgumentOutOfRangeException("metricId", metricId, "Valid range: ServerStartupMetric");
                }
            }
        }

        /// <summary>
        /// Called by process notification for each child of a tracked launch: the child is added to
        /// the launch's pending processes and reported to the callback. An unknown cookie throws
        /// rather than starting tracking for a launch this receiver does not know.
        /// </summary>
        private void NewChildProcessHandler(object sender, SemsNewChildProcessEventArgs args)
        {
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "Requesting that the euem app for session {0} monitor process {1} until it is input idle",
                            sessionId, args.ChildProcessId);

            if (!currentActiveLaunches.ContainsKey(args.Cookie))
            {
                throw new EuemInvalidProcessNotificationCookieException("unknown cookie used for new process notification");
            }
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "currentActiveLaunches has a valid ProcessNotificationCookie");

            LaunchInProgress l = currentActiveLaunches[args.Cookie];
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "Got an ongoing Launch object for the cookie");

            if (l == null)
            {
                throw new EuemInvalidProcessNotificationCookieException("unknown cookie used for new process notification");
            }
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "Got a VALID ongoing Launch object for the cookie");

            l.AddProcess(args.ChildProcessId);
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "Called AddProcess on the Launch object");

            // The callback hears about the child only after it joins the pending list, so its
            // later input-idle report is accepted.
            callback.ProcessStarted(args.Cookie, args.ChildProcessId);
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "Completed calling ProcessStarted on the callback");
        }

        /// <summary>
        /// Starts tracking a root process: converts the creation time, makes a cookie paired with
        /// the oldest queued request time, asks for child notifications and reports the root to the
        /// callback.
        /// </summary>
        public void RecordApplicationLaunchStart(UInt32 processId, String appName, UInt32 creationStartTimeInMs)
        {
            DateTime creationStartTime = timestampSource.TimestampFor(creationStartTimeInMs);

            UInt32 cookie = InitLaunchCookieState(processId, appName, creationStartTime);

            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "Application Launch: Session {0}, winstation {1}, application {2} started root process {3} at {4} ({5}) cookie is {6}",
                            sessionId, winstationName, appName, processId, creationStartTimeInMs, creationStartTime, cookie);

            // Child notifications are requested before the callback hears of the root, with the
            // cookie already in currentActiveLaunches so NewChildProcessHandler can find it.
            processNotification.RequestNewChildCallbacks(cookie, processId,
                                                         NewChildProcessHandler);

            callback.ProcessStarted(cookie, processId);
        }

        /// <summary>
        /// Chooses the launch time limit in seconds for the callback. Examples: a registry value of
        /// 120 is kept; 0 or 5000 are out of the 1 to 3600 range and become 600; UInt32.MaxValue,
        /// or the XenDesktop product type that skips the registry, becomes 0, the disabled value.
        /// </summary>
        private uint GetLaunchTimeLimit()
        {
            uint launchTimeLimit;
            if (ProductInformation.Product == ProductType.XenDesktop)
            {
                launchTimeLimit = ApplicationLaunchTimeoutDisableValue;
            }
            else
            {
                // get the registry value (in seconds)
                launchTimeLimit = factory.RegistryAccess.GetDwordEntry(ApplicationLaunchTimeoutKeyName, ApplicationLaunchTimeoutDefaultValueInSeconds);
            }

            // combine the value and determine if there is a special condition
            if (launchTimeLimit == ApplicationLaunchTimeoutDisableValue)
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.Startup,
                    "Application launch limit value (taken from registry for XenApp) {0} is equal to the disable special value.", launchTimeLimit);
                launchTimeLimit = ApplicationLaunchTimeoutClientDisableValue; // we are using 0 even though EUEM expects max uint which is the other disable value
            }
            else if ((launchTimeLimit < ApplicationLaunchTimeoutLowestValueInSeconds) ||
                     (launchTimeLimit > ApplicationLaunchTimeoutHighestValueInSeconds))
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.Startup,
                    "Application launch limit value taken from registry {0} was outside boundaries {1} to {2} so using default value of {3}.",
                    launchTimeLimit, ApplicationLaunchTimeoutLowestValueInSeconds, ApplicationLaunchTimeoutHighestValueInSeconds, ApplicationLaunchTimeoutDefaultValueInSeconds);
                launchTimeLimit = ApplicationLaunchTimeoutDefaultValueInSeconds;
            }
            else
            {
                // it is valid - leave it alone
                trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.Startup,
                    "Application launch limit value taken from registry {0} is valid.", launchTimeLimit);
            }

            return launchTimeLimit;
        }

        /// <summary>
        /// A later registration replaces the stored callback without any check, and each new
        /// callback receives the time limit at once.
        /// </summary>
        [QueuedMethod(false)]
        public void RegisterStartupCallback(ISemsServerStartupCallback callbackToRegister)
        {
            if (callbackToRegister == null)
            {
                throw new ArgumentNullException("callbackToRegister");
            }

            callback = callbackToRegister;

            callback.SetApplicationLaunchTimeLimit(GetLaunchTimeLimit());
        }

        /// <summary>
        /// Deregistering with none registered does nothing; a different callback object throws.
        /// Otherwise every active launch stops child notifications and is forgotten before the
        /// callback is cleared.
        /// </summary>
        [QueuedMethod(false)]
        public void DeregisterStartupCallback(ISemsServerStartupCallback callbackToDeregister)
        {
            if (callbackToDeregister == null)
            {
                throw new ArgumentNullException("callbackToDeregister");
            }

            if (callback != null)
            {
                if (callbackToDeregister != callback)
                {
                    throw new InvalidOperationException("callback mismatch on deregister");
                }

                foreach (LaunchInProgress l in currentActiveLaunches.Values)
                {
                    processNotification.SuppressNewChildCallbacks(l.Cookie);
                }
                currentActiveLaunches.Clear();
                callback = null;
            }
        }

        /// <summary>
        /// Publishes one launch event per process that reaches input idle. Example: root 100 with
        /// child 200; idle 200 publishes with no app start time, then idle 100 publishes with the
        /// creation time, leaves nothing pending and ends the launch.
        /// </summary>
        public void RecordProcessInputIdle(UInt32 cookie, UInt32 processId, UInt32 inputIdleTime)
        {
            // This cookie has already been removed from the launch request map. 
            if (!currentActiveLaunches.ContainsKey(cookie))
            {
                return;
            }

            LaunchInProgress l = currentActiveLaunches[cookie];

            // A known cookie with a process never added to that launch is an error, unlike an
            // unknown cookie.
            if (!l.IsKnownProcess(processId))
            {
                throw new InvalidOperationException("unrecognised process during launch");
            }

            DateTime idleTimeTimestamp = timestampSource.TimestampFor(inputIdleTime);

            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "Process seen as InputIdle: Session {0}, winstation {1}, semsSessionId  {2}, process {3} cookie {4} at {5} ({6})",
                            sessionId, winstationName, semsSessionId, processId, cookie, inputIdleTime, idleTimeTimestamp);

            // Publish time is the current timestamp, while the idle time comes from the reported
            // millisecond value.
            SemsApplicationLaunchEventArgs args = l.ProcessComplete(sessionId, semsSessionId,
                                                                    processId, idleTimeTimestamp,
                                                                    timestampSource.Timestamp,
                                                                    processNotification.GetDirectProcessExecutionPath(processId));

            publisher.Publish(this, args);

            // Once the last pending process is idle, child notifications stop and the cookie is
            // removed, so later reports for it return early.
            if (l.IsCompleted)
            {
                processNotification.SuppressNewChildCallbacks(cookie);
                currentActiveLaunches.Remove(cookie);
            }
        }

        public ISemsServerStartupCallback Callback { get { return callback; } }

        /// <summary>
        /// Rebuilds this receiver's startup state from another receiver for the given session: the
        /// connect time, PNCOSD, CONSD and the pending COSD, CASD and SCSD pieces carry over, while
        /// LSESD and PLSD marks are reset.
        /// </summary>
        public void CopyData(IServerStartupReceiver copyFrom, UInt32 sessionId)
        {
            // Copy the performance a la copy constructor
            ServerStartupTimesReceiver copy = copyFrom as ServerStartupTimesReceiver;

            // Both receivers are locked, this one first, so neither can publish or change its
            // stored event during the copy.
            lock (this.storedEventLock)
            lock (copy.storedEventLock)
            {
                // The new event takes the given session id but keeps this receiver's own
                // semsSessionId.
                storedEvent = new SemsServerStartupTimesEventArgs(sessionId, semsSessionId);
                connectTime = copy.connectTime;
                if (copy.storedEvent == null)
                {
                    trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                                    "Creating new StartupTimesEvent instance");
                    // Gives the source an empty event when it has none, so the field reads below
                    // do not meet a null event.
                    copy.storedEvent = copy.startupTimesEvent;
                }
                storedEvent.Pncosd = copy.storedEvent.Pncosd;
                storedEvent.Consd = copy.storedEvent.Consd;
                storedCosd = copy.storedCosd;
                storedStartCosd = copy.storedStartCosd;
                storedCasd = copy.storedCasd;
                storedStartCasd = copy.storedStartCasd;
                storedEndScsd = copy.storedEndScsd;
                // Pending LSESD and PLSD start marks are not copied, so an END for either after
                // the copy is traced as unmatched.
                storedLsesd = null;
                storedPlsd = null;
                this.sessionId = sessionId;
            }
        }

        //
        // Public utility methods 
        // 
        public int LaunchRequestTimeQueueLength
        {
            // Count of launch request times still waiting for a launch to claim them.
            get { return storedLaunchRequestTimes.Count; }
        }

        public uint SessionId
        {
            get { return sessionId; }
        }

        // This property is used in our unit testing
        public uint StartupTimesReconnectTimeoutMS
        {
            // Changes the publish delay threshold; it is read only when INIT_COMPLETE is handled.
            set
            {
                minServerStartupMS = value;
            }
        }

        /// <summary>
        /// Enumerates server startup metrics obtained via COM. These correspond to the
        /// groups of metrics we want to insert into the client->service->smf pipeline.
        /// Note that, because these get wrapped up in a startup group, they should be
        /// distinguished based on the actual semantics of the metrics, e.g. CSD, HFD ....
        /// 
        /// Therefore changes to this list should be NOT be reflected in the METADATA ....
        /// </summary>
        private enum ServerStartupMetric
        {
            /// <summary>
            /// RecordStartupMetric casts incoming ints to this enum, so each member's meaning
            /// depends on its position: END_SCSD is 0, INIT_COMPLETE 9, END_CASD 17. Reordering or
            /// inserting members changes how existing senders' ids are read.
            /// </summary>
            END_SCSD,       // Client connect.
            COSD,           // User logon to userinit COSD = (end - start)
            CONSD,          // Calculated from explorer shell notification and metric data. Used for xa apps.
            CASD,           // Calculated from measured metrics. XA v.1
            PLSD,           // Calculated on process exit. XA apps.
            START_LSESD,
            END_LSESD,
            DMSD,
            PCSD,
            INIT_COMPLETE,
            LAUNCH_REQUEST_TIME,
            PNCOSD,         // Calculated from explorer shell notification and metric data. Used for xd apps.
            START_COSD,      
            END_COSD,        
            START_PLSD,     
            END_PLSD,       
            START_CASD,      
            END_CASD,        
        }
    }
}
