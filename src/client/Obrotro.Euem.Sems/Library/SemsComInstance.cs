using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    using SemsMetricControlData = ISemsMetricControlData<IMetricControl, IMetricControl>;

    /// <summary>
    /// Creates our ISemsComInstance implementation which exposes all the SEMS COM interfaces.
    /// </summary>
    [ComVisible(true)]
    [Guid("2F059C35-77F9-4FB0-868E-A184C7750CD3")]
    [ClassInterface(ClassInterfaceType.None)]
    internal class SemsComInstance : ISemsService, ISemsComInstance, ISessionManager, ISemsUserNameProvider
    {
        /// <summary>
        /// The object factory from which to instantiate SEMS objects.
        /// </summary>
        private readonly ISemsObjectFactory factory;

        /// <summary>
        /// The SEMS diagnostics object for this module.
        /// </summary>
        private readonly ISemsTrace trace;

        /// <summary>
        /// The COM class factory registration returned from registration.
        /// </summary>
        /// <remarks>
        /// This is null if we are not yet registered.
        /// </remarks>
        private IComClassFactoryRegistration comClassFactory;

        /// <summary>
        /// Helper object to take care of running processes notifier functionality.
        /// </summary>
        private readonly IProcessNotificationSupport processNotificationSupport;

        /// <summary>
        /// Guard object to protect sessions
        /// </summary>
        private readonly Dictionary<uint, SemsSessionInformation> sessions;

        /// <summary>
        /// Entries are keyed by winstation name, not by session id, so a reconnect under the same
        /// winstation finds the earlier receiver. The fields are mutable because a reconnect swaps
        /// them.
        /// </summary>
        private class ServerStartupForSession
        {
            // COM objects made available to the engine via the proxies, which are created
            // and destroyed on the thread which wants to queue the input
            public IServerStartupReceiver real;
            public IServerStartupMetrics proxy;

            public ServerStartupForSession(IServerStartupReceiver real, IServerStartupMetrics proxy)
            {
                this.real = real;
                this.proxy = proxy;
            }
        }

        /// <summary>
        /// Guarded by locking this dictionary itself, separately from the sessions lock.
        /// </summary>
        private readonly Dictionary<string, ServerStartupForSession> serverStartup;

        /// <summary>
        /// Constructor with explicit object factory.
        /// </summary>
        /// <param name="factory">the object factory to create SEMS objects with</param>
        internal SemsComInstance(ISemsObjectFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory", "The factory parameter may not be null");
            }

            this.factory = factory;
            this.trace = factory.CreateISemsTrace();

            // initialize internal state
            this.sessions = new Dictionary<uint, SemsSessionInformation>();
            this.serverStartup = new Dictionary<string, ServerStartupForSession>();

            // attaching to the event will be done by the engine
            this.processNotificationSupport = this.factory.CreateProcessNotificationSupport(this);
        }

        private SemsSessionInformation GetSemsSessionInformation(uint sessionId)
        {
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated, "GetSemsSessionInformation called");

            lock (sessions)
            {
                if (!sessions.ContainsKey(sessionId))
                {
                    trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated, "GetSemsSessionInformation create new instance");
                    // Entries are created lazily by every caller, including plain getters such as
                    // GetWinstationNameForSession, GetUserName and DisconnectSession. A lookup for
                    // an unknown id always leaves an entry behind until TerminateSession.
                    sessions[sessionId] = new SemsSessionInformation(sessionId, null, this.factory, this);
                }

                // A null or empty result is not stored, so the WTS query is repeated on each
                // lookup until it returns a name. The query runs while the sessions lock is held,
                // so it delays every other session lookup.
                if (sessions[sessionId].userName == null)
                {
                    string userName = factory.ExternalWTSSupport.GetWtsSessionStringValue(sessionId, WtsQueryType.WTSUserName);
                    if (!String.IsNullOrEmpty(userName))
                    {
                        sessions[sessionId].userName = userName;
                    }
                }

                trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated, "GetSemsSessionInformation returns");

                return sessions[sessionId];
            }
        }

        /// <summary>
        /// Getter to provide the number of different sessions - for debug purposes
        /// </summary>
        internal int SessionCount
        {
            get
            {
                lock (sessions)
                {
                    return sessions.Count;
                }
            }
        }

        /// <summary>
        /// Counts winstation entries, which can differ from SessionCount. Disconnect removes an
        /// entry here but keeps the session.
        /// </summary>
        internal int SessionCountByWinstation
        {
            get
            {
                lock (this.serverStartup)
                {
                    return serverStartup.Count;
                }
            }
        }

        /// <summary>
        /// Returns a COM object which can be used by a client to store raw measurements on network performance.
        /// </summary>
        /// <param name="sessionId">The ICA Session Id of the session for which measurements are to be stored.</param>
        /// <param name="callback">
        /// Instance of a COM object implementing <c>ISemsPerformanceCallback</c>.
        /// An event will be fired on a thread created from the free-threaded COM object pool (MTA) when the logging destination is determined by 
        /// configuration which has changed on the machine from the configuration which was present when the initial data was submitted.
        /// A COM object of a client is always run in a single-threaded apartment (STA) so the callback
        /// method will always block until it has been finished.  The thread which had been previously responsible for the session is waiting in
        /// <c>ISemsPerformanceMetrics.InsertPerformanceDataPoint</c> which in turn is waiting in Sems until it too is given a thread from the COM
        /// MTA threadpool - and it is expected to receive it just about straight away.  The callback must run to completion (subject to any external
        /// dependencies that it relies upon) in under ten seconds.  If the client (i.e. the XenApp/Hosted Desktop VDA) takes longer than this then
        /// it will be terminated.  The client must also be resistant to the callback being invoked more than once concurrently and must not rely
        /// on a particular apartment setting when in its callback.
        /// </param>
        /// <returns>An instance of ISemsPerformanceMetrics</returns>
        public IPerformanceMetrics PerformanceMetrics(int sessionId, ISemsPerformanceCallback callback)
        {
            // An unchecked cast, so a negative id maps to a large value: -1 becomes 4294967295.
            // SessionStatus uses Convert.ToUInt32 instead, which throws OverflowException for
            // negative ids.
            uint sessionIdInt = (uint)sessionId;

            // Checked after the cast but before the session lookup, so a null callback creates no
            // session entry.
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NetworkPerformance,
                "PerformanceMetrics interface request for session {0}", sessionId);

            SemsSessionInformation info = this.GetSemsSessionInformation(sessionIdInt);

            // PerformanceMetrics.cs treats these differently because in XenApp/Hosted Desktops we
            // single-thread using a dedicated thread, but not so for XenDesktop
            if (ProductInformation.Product == ProductType.XenDesktop)
            {
                // if we already have a performance metrics object then just update the callback in that (but without changing SEMS session ID)
                if (info.perfMetricsReceiver != null)
                {
                    trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NetworkPerformance,
                        "Updating callbacks in performanceMetrics interface instance for session {0}", sessionId);
                    // The existing object keeps its SEMS session id; only the callback changes.
                    factory.UpdateCallbackOfPerformanceMetrics(info.perfMetricsReceiver, callback);
                }
                else
                {
                    trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NetworkPerformance,
                        "Creating newPerformanceMetrics interface instance for session {0}", sessionId);
                    info.perfMetricsReceiver = factory.CreatePerformanceMetrics(
                        sessionIdInt, info.semsSessionId, callback, info.sessionActivity, processNotificationSupport);
                }
            }
            else
            {
                // old way - only if we don't already have a performance object
                if (info.perfMetricsReceiver == null)
                {
                    trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NetworkPerformance,
                        "Creating newPerformanceMetrics interface instance for session {0}", sessionId);
                    info.perfMetricsReceiver = factory.CreatePerformanceMetrics(
                        sessionIdInt, info.semsSessionId, callback, info.sessionActivity, processNotificationSupport);
                }
            }

            // Every caller for the same session id gets the same object until the session is
            // terminated.
            return info.perfMetricsReceiver;
        }

        /// <summary>
        /// Returns a COM object which can be used by a client to store raw measurements of client startup time.
        /// </summary>
        /// <param name="sessionId">The ICA Session Id of the session for which measurements are to be stored.</param>
        /// <returns>An instance of ISemsPerformanceMetrics</returns>
        public IClientStartupMetrics ClientStartupMetrics(int sessionId)
        {
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                "ClientStartupMetrics interface request for session {0}", sessionId);

            uint sessionIdInt = (uint)sessionId;
            SemsSessionInformation info = this.GetSemsSessionInformation(sessionIdInt);

            // Created at most once per session entry. After TerminateSession a later request
            // creates a new one.
            if (info.clientStartupMetricsReceiver == null)
            {
                trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                    "Creating new ClientStartupMetrics interface instance for session {0}", sessionId);
                info.clientStartupMetricsReceiver = factory.CreateClientStartupMetrics(info.semsSessionId);
            }

            return info.clientStartupMetricsReceiver;
        }

        /// <summary>
        /// Returns a COM object which can be used by a client to store data which arrives at many points during
        /// server startup, and to automatically accumulate various timings which can be retrieved via COM.
        /// </summary>
        /// <param name="sessionId">The ICA Session Id of the session for which measurements are to be stored.</param>
        /// <param name="winstationName">The name of the ICA session</param>
        /// <returns>An instance of IServerStartupMetric</returns>
        public IServerStartupMetrics ServerStartupMetrics(int sessionId, string winstationName)
        {
            try 
            {
                trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                    "ServerStartupMetrics interface request for session {0}, on winstation {1}", sessionId, winstationName);

                uint sessionIdInt = (uint)sessionId;
                SemsSessionInformation info = this.GetSemsSessionInformation(sessionIdInt);

                ServerStartupForSession startup;

                lock (serverStartup)
                {
                    // A null winstationName makes ContainsKey throw ArgumentNullException. The
                    // catch below traces it and rethrows it to the caller.
                    if (serverStartup.ContainsKey(winstationName))
                    {
                        trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "ServerStartupMetrics interface instance already exists for session {0}, on winstation {1}", sessionId, winstationName);
                        startup = serverStartup[winstationName];

                        // if a reconnect, then startup.real.SessionId will have been set
                        // to the id of the old session but the new sessionId will be different since
                        // sessions terminate when disconnected
                        //
                        // so at this point we need to copy SODS and tracing information from the
                        // old session (which is pointed to by, with Winstation name, in the local variable "info")
                        // to the new session (which is pointed to by local variable "startup") to
                        // make sure that startup state machine (which is dealing with tracing and data headed
                        // to say correct target *for this new session*) knows the tracing actually refers to this
                        // reconnect session
                        //
                        // for the very first (i.e. non-reconnect) connection there is no old state (so info.serverStartupMetricsReceiver == null)
                        // and the new session in startup.real will have the correct session id, so
                        // in the case there is nothing to do
                        if ((sessionId != startup.real.SessionId) && info.serverStartupMetricsReceiver != null)
                        {
                            this.factory.CreateISemsTrace().WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup, "Copying startup results");
                            // Copy before the swap below, because once startup.real is overwritten
                            // the old receiver can no longer be reached through this entry. Its
                            // data is carried into the receiver already held by this session's
                            // info, under the new session id.
                            info.serverStartupMetricsReceiver.CopyData(startup.real, sessionIdInt);
                            // The winstation entry now points at this session's own receiver and
                            // proxy, so later callers for this winstation get the receiver that
                            // already holds the copied data.
                            startup.real = info.serverStartupMetricsReceiver;
                            startup.proxy = info.serverStartupMetricProxy;

                            // release the WinstationName, if there was a previous one
                            if (info.WinstationName != null)
                            {
                                if (serverStartup.ContainsKey(info.WinstationName))
                                {
                                    // The entry for the current winstation name was just updated
                                    // in place. Removing it would leave the name unmapped, so only
                                    // a different, older name is dropped.
                                    if (!info.WinstationName.Equals(winstationName))
                                    {
                                        serverStartup.Remove(info.WinstationName);
                                    }
                                }
                            }

                            // Recording the name here lets DisconnectSession find and remove this
                            // entry later.
                            info.WinstationName = winstationName;
                        }
                    }
                    else
                    {
                        trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "Creating new ServerStartupMetrics interface instance for session {0}, on winstation {1}", sessionId, winstationName);

                        IServerStartupReceiver receiver = factory.CreateServerStartupReceiver(sessionIdInt,
                            info.semsSessionId, winstationName, info.sessionActivity, this.processNotificationSupport);
                        IServerStartupMetrics proxy = factory.CreateServerStartupQueuingProxy(receiver);

                        startup = new ServerStartupForSession(receiver, proxy);
                        serverStartup.Add(winstationName, startup);
                        info.WinstationName = winstationName;
                    }

                    // Set under the serverStartup lock so the receiver and the winstation entry
                    // are updated together. When an existing entry is reused without copying, this
                    // shares the receiver already registered for that winstation.
                    info.serverStartupMetricsReceiver = startup.real;
                }

                info.serverStartupMetricProxy = startup.proxy;
                return startup.proxy;
            }
            catch (Exception e)
            {
                trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                    "Failed to create ServerStartupMetrics instance : {0}", e);
                // A bare throw keeps the original stack trace. The trace line only records the
                // failure and does not suppress it.
                throw;
            }
        }

        public ISessionStatus SessionStatus(int sessionId)
        {
            // Unlike the casts in the other methods, this throws OverflowException for a negative
            // sessionId before any session entry is created.
            uint sessionIdInt = Convert.ToUInt32(sessionId);

            SemsSessionInformation info = this.GetSemsSessionInformation(sessionIdInt);

            if (info.sessionStatusReceiver == null)
            {
                trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                    "Creating new SessionStatus interface instance for session {0}", sessionId);

                info.sessionStatusReceiver = factory.CreateSessionStatus(sessionIdInt, info.semsSessionId, this, info.sessionActivity, this.processNotificationSupport);
            }

            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                    "SessionStatus interface instance for session {0} returned as {1}", sessionId, info.sessionStatusReceiver);

            return info.sessionStatusReceiver;
        }

        /// <summary>
        /// Initialize the SEMS COM instance.
        /// </summary>
        public void Initialize()
        {
            // Initialize and Terminate must alternate. Terminate resets the field to null, which
            // allows a later Initialize.
            if (this.comClassFactory != null)
            {
                throw new InvalidOperationException("COM instance already registered");
            }

            // launch watcher thread to ensure we are aware of Explorer instances existing
            if (ProductInformation.Product != ProductType.XenDesktop)
            {
                this.processNotificationSupport.StartDeviceReader();
            }

            // register a class factory which will create an object of this type
            this.comClassFactory = this.factory.SingletonComClassFactory;
            // The registration hands this instance to COM, so COM clients talk to this object and
            // its session state.
            this.comClassFactory.RegisterFactoryWithCom(this);
        }

        /// <summary>
        /// Shut down the SEMS COM instance.
        /// </summary>
        public void Terminate()
        {
            if (this.comClassFactory == null)
            {
                throw new InvalidOperationException("COM instance not registered");
            }

            if (ProductInformation.Product != ProductType.XenDesktop)
            {
                this.processNotificationSupport.StopDeviceReader();
            }

            // Unregister before clearing the field, so a failed unregister leaves the instance
            // still marked as registered.
            this.comClassFactory.UnregisterFactoryFromCom();
            this.comClassFactory = null;
        }

        #region ISessionManager members

        /// <summary>
        /// If a winstation name is noted for an ICA Session, get and return an
        /// object containing that name, null otherwise.
        /// </summary>
        /// <param name="sessionId">The ICA Session Id of the session for which winstation name is to be retrieved.</param>
        /// <returns>The name of the winstation</returns>
        public string GetWinstationNameForSession(uint sessionId)
        {
            // get the information for the session
            SemsSessionInformation info = this.GetSemsSessionInformation(sessionId);

            // return it
            return info.WinstationName;
        }

        /// <summary>
        /// Disconnect a session.
        /// </summary>
        /// <param name="sessionId">The ICA Session Id of the session for which winstation name is to be retrieved.</param>
        public void DisconnectSession(uint sessionId)
        {
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated,
                "Session {0} is disconnecting", sessionId);

            SemsSessionInformation info = this.GetSemsSessionInformation(sessionId);
            // Removing the winstation entry means the next ServerStartupMetrics call for that name
            // creates a fresh receiver. The receiver on info is kept for a possible reconnect
            // copy.
            if (info.WinstationName != null)
            {
                lock (this.serverStartup)
                {
                    // Removing an absent key returns false and does not throw.
                    serverStartup.Remove(info.WinstationName);
                }
                info.WinstationName = null;
            }
        }

        /// <summary>
        /// Terminate a session.
        /// </summary>
        /// <param name="sessionId">The ICA Session Id of the session which is being terminated</param>
        public void TerminateSession(uint sessionId)
        {
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated,
                "Session {0} is terminating", sessionId);

            // This looks up the session, creating an entry for an unknown id, just before the
            // entry is removed below.
            this.DisconnectSession(sessionId);

            // now remove it from the dictionary
            lock (this.sessions)
            {
                // remove based on session only
                this.sessions.Remove(sessionId);
            }
        }
        #endregion

        #region ISemsUserNameProvider members

        public string GetUserName(uint sessionId)
        {
            SemsSessionInformation info = GetSemsSessionInformation(sessionId);

            // Null when WTS has never returned a non-empty user name for this session.
            return info.userName;
        }
        #endregion
    }
}
