using System;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// SEMS is started and stopped by setup through this controller.
    /// </summary>
    /// <remarks>
    /// This class provides the plug-in specific API for controlling SEMS.
    /// </remarks>
    internal class SemsController : IDisposable
    {
        /// <summary>
        /// The name of the Named Event to signal that SEMS is running.
        /// </summary>
        internal const string RunningEventName = @"Global\OBROTRO_EuemSemsServiceRunning";

        private const string TRACE_FUNCTIONALITY_EUEM = @"EUEM";

        /// <summary>
        /// Event which is signalled only when SEMS is running.
        /// </summary>
        private readonly EventWaitHandle semsRunningEvent;

        /// <summary>
        /// The object factory from which to instantiate SEMS objects.
        /// </summary>
        private readonly ISemsObjectFactory objectFactory;

        /// <summary>
        /// COM instance.
        /// </summary>
        /// <remarks>
        /// This is null until SEMS has been started.
        /// </remarks>
        private ISemsComInstance comInstance;

        /// <summary>
        /// Boolean set when SEMS is running to allow Stop() to do nothing when SEMS is not running.
        /// </summary>
        private bool started;

        /// <summary>
        /// Boolean set when this object is being disposed to allow us to make Dispose safe to call multiple times.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The SEMS trace object for this module.
        /// </summary>
        private readonly ISemsTrace trace;


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="objectFactory">told about by the SEMS loader to instantiate the SEMS COM module</param>
        /// <param name="namedEventSupport">the default OS implementation (or sometimes a mock) which provides named event support</param>
        public SemsController(ISemsObjectFactory objectFactory, INamedEventSupport namedEventSupport)
        {
            // If any step below throws, the caller gets no object to dispose, so the catch closes
            // whatever handle was opened and then rethrows.
            try
            {
                if (objectFactory == null)
                {
                    throw new ArgumentNullException("objectFactory", "Object factory was null");
                }

                if (namedEventSupport == null)
                {
                    throw new ArgumentNullException("namedEventSupport", "Event support was null");
                }

                this.objectFactory = objectFactory;
                // The trace is fetched before the event is opened, so a failure in openEvent can
                // still be traced by the catch below.
                this.trace = this.objectFactory.CreateISemsTrace();
                this.semsRunningEvent = openEvent(namedEventSupport);

                this.trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Successfully constructed.");
            }
            catch (Exception e)
            {
                // The trace is still null when the factory is null or CreateISemsTrace threw.
                if (this.trace != null)
                {
                    this.trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated,
                        "Failed to construct SemsController : {0}", e);
                }
                // When openEvent threw, semsRunningEvent is still null, and InternalDispose copes
                // with that.
                InternalDispose();
                throw;
            }
        }

        /// <summary>
        /// Invoked once from the start thread, with the final value of started.
        /// </summary>
        public delegate void StartCompletedCallback(bool success);

        /// <summary>
        /// Method to start collecting data for SODS, and creates SemsComInstance
        /// object which is refernenced by SemsComInstanceReference/ComInstacne member.
        /// </summary>
        /// <param name="completedCallback">callback used by the sems loader to know if SEMS has successfully started or not</param>
        public void Start(StartCompletedCallback completedCallback)
        {
            // Start returns at once. The work runs on a new foreground thread, so the process is
            // kept alive until it ends, and the callback runs on that thread, not the caller's.
            Thread t = new Thread(new ParameterizedThreadStart(this.StartThread));
            t.Start(completedCallback);
        }

        private void StartThread(object arg)
        {
            StartCompletedCallback completedCallback = (StartCompletedCallback)arg;

            try
            {
                this.trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Starting.");

                // clear SEMS log suppression in case our previous termination was a controlled restart due to a registry key change
                this.objectFactory.SemsLog.ClearSuppression();

                // first of all load plug-ins - there is no point in starting SEMS if there are none
                if (0 == this.objectFactory.PluginLoader.LoadAllPlugins())
                {
                    // No plugins is not an error path: started stays false, InternalStop is not
                    // called and the callback receives false.
                    this.trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated,
                        "There are no plugins so there is no point in starting SEMS.");

                    this.objectFactory.SemsLog.LogError(LogId.SemsStoppedAsThereAreNoPlugins);
                }
                else
                {
                    // create the SEMS COM instance using object factory; ensures that the
                    // interface returned by COM is correctly configured
                    this.comInstance = this.objectFactory.CreateSemsComInstance();

                    // register objects with COM
                    this.comInstance.Initialize();

                    // everything is running, so signal the named event
                    this.setRunningEvent();

                    // This is set only after the event is signalled. If setRunningEvent throws,
                    // started stays false and the catch tears down the COM instance and the
                    // plugins.
                    this.started = true;

                    this.trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Successfully started.");
                    this.objectFactory.SemsLog.LogInfo(LogId.SemsStartedSuccessfully);
                }
            }
            catch (Exception x)
            {
                // InternalStop(false) below skips the started guard, because started is still
                // false here while the plugins and the COM instance may already be set up. Any
                // failure in it is swallowed so the callback is still reached.
                try
                {
                    this.trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Failed to start with exception: {0}", x.ToString());
                    this.objectFactory.SemsLog.LogError(LogId.SemsFailedToStart);

                    // tidy up
                    this.InternalStop(false);
                }
                catch
                {
                    // don't let exceptions by the trace code leak out
                }
            }

            // Reached on success, on the no-plugin path and after a failed start, so the callback
            // always reports the outcome.
            this.trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated,
                "SemsController start result is {0}", this.started);
            completedCallback(this.started);
        }

        /// <summary>
        /// Method to close/release SEMS resources after data collection is complete.
        /// </summary>
        public void Stop()
        {
            // Unlike start, a stop failure is rethrown. When SEMS was never started, InternalStop
            // returns at once and this still logs success.
            try
            {
                this.trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Stopping.");

                // internal version sends notification to plug-ins
                InternalStop(true);

                this.trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Successfully stopped.");
                this.objectFactory.SemsLog.LogInfo(LogId.SemsStoppedSuccessfully);
            }
            catch (Exception x)
            {
                this.trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Failed to stop with exception: {0}", x);

                // rethrow it to let the caller know
                throw;
            }
        }

        /// <summary>
        /// Internal version of Stop() which is called from Start() if there were errors.
        /// </summary>
        /// <param name="checkForStarted">true to guard on SEMS not having been started so that this method is harmless to call if Start() hasn't been called</param>
        private void InternalStop(bool checkForStarted)
        {
            // Only the start failure path passes false, where started has not been set yet.
            if (checkForStarted && !this.started)
            {
                return;
            }

            // The event is reset first so that watchers see "not running" before plugins unload.
            // The nested finally blocks make Terminate run even if the reset or the unload throws,
            // and started is cleared even if Terminate throws.
            try
            {
                // remove the running event signal straight away
                resetRunningEvent();

                // terminate plug-ins
                this.objectFactory.PluginLoader.UnloadAllPlugins();
            }
            finally
            {
                try
                {
                    // This is null when start failed before CreateSemsComInstance returned.
                    if (this.comInstance != null)
                    {
                        this.comInstance.Terminate();
                    }
                }
                finally
                {
                    // even if unregistration fails, we can't start again because we leave ourselves
                    // in an unknown state
                    this.started = false;
                }
            }
        }

        /// <summary>
        /// Dispose this object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of this object.
        /// </summary>
        /// <param name="disposing">true if we are disposing, false if we are within the finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag is set before stopping, so a throwing stop still leaves the object marked
            // disposed and a second Dispose does nothing.
            if (!this.disposed)
            {

                // the actual work
                this.disposed = true;

                try
                {
                    // normally we should still have been stopped before being disposed but just in case we've not been...
                    this.InternalStop(true);
                }
                finally
                {
                    // The event handle is closed even when the stop throws.
                    InternalDispose();
                }
            }
        }

        /// <summary>
        /// Also called from the constructor's failure path, where the event may never have been
        /// opened.
        /// </summary>
        private void InternalDispose()
        {
            if (semsRunningEvent != null)
            {
                semsRunningEvent.Close();
            }
        }

        /// <summary>
        /// Register an access allowed rule.
        /// </summary>
        /// <param name="eventSecurity">the security object to add the rule to</param>
        /// <param name="accessFlags">the flags specifying the allowed rights</param>
        /// <param name="sid">the account we are granting rights to</param>
        private static void setUpACE(EventWaitHandleSecurity eventSecurity, EventWaitHandleRights accessFlags, WellKnownSidType sid)
        {
            // The domain SID is null because each SID passed here is a well-known, non-domain
            // account.
            eventSecurity.AddAccessRule(
                new EventWaitHandleAccessRule(
                    new SecurityIdentifier(
                        sid,
                        null),
                        accessFlags,
                        AccessControlType.Allow));
        }

        /// <summary>
        /// Open the named event that we signal to indicate we are running.
        /// </summary>
        /// <param name="namedEventSupport">the default OS implementation (or sometimes a mock) which provides named event support</param>
        /// <returns>the open event</returns>
        /// <exception cref="NamedEventCreationException">if the named event cannot be opened</exception>
        private static EventWaitHandle openEvent(INamedEventSupport namedEventSupport)
        {
            // The rights are layered: the creator owner gets full control, the local service
            // account gets Modify so it can set and reset, and every other listed account gets
            // Synchronize only, so it can wait on the event but not change it.
            EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();

            // Allow full control until the creator wants to give it to the service account
            setUpACE(eventSecurity, EventWaitHandleRights.FullControl, WellKnownSidType.CreatorOwnerSid);
            // Allow service account to modify (Reset/Set) event
            setUpACE(eventSecurity, EventWaitHandleRights.Modify, WellKnownSidType.LocalServiceSid);
            // Allow other entities to only watch the event
            // For XenDesktop the interactive users need to watch the event:
            if (ProductInformation.Product == ProductType.XenDesktop)
            {
                setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.InteractiveSid);
            }
            // For XenApp/Hosted Desktops only RDS users are allowed:
            else
            {
                setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.BuiltinRemoteDesktopUsersSid);
            }
            // Administrators and the built-in service accounts can always watch, whatever the
            // product type.
            setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.BuiltinAdministratorsSid);
            setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.LocalSystemSid);
            setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.LocalServiceSid);
            setUpACE(eventSecurity, EventWaitHandleRights.Synchronize, WellKnownSidType.NetworkServiceSid);

            // The security object only describes access to the event; whether it is applied on
            // open is up to namedEventSupport.
            return namedEventSupport.OpenWindowsEvent(SemsController.RunningEventName, eventSecurity);
        }

        /// <summary>
        /// Attempt to set the event.
        /// </summary>
        /// <exception cref="NamedEventStateChangeFailedException">if event could not be set</exception>
        private void setRunningEvent()
        {
            // Set reports failure by returning false. It is turned into an exception so that
            // StartThread treats it as a failed start.
            if (!this.semsRunningEvent.Set())
            {
                throw new NamedEventStateChangeFailedException("Set event failed");
            }
            trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Set the SEMS running event");
        }

        /// <summary>
        /// Attempt to reset the event.
        /// </summary>
        /// <exception cref="NamedEventStateChangeFailedException">if event could not be reset</exception>
        private void resetRunningEvent()
        {
            // A throw here leaves InternalStop's try block, but its finally still terminates the
            // COM instance and clears started.
            if (!this.semsRunningEvent.Reset())
            {
                throw new NamedEventStateChangeFailedException("Reset event failed");
            }
            trace.WriteLine(SemsTraceComponent.SemsController, SemsTraceMetric.NotMetricRelated, "Reset the SEMS running event");
        }
    }
}
