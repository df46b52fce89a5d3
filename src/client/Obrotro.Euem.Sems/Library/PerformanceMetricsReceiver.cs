using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Euem.Sems.Library.Tracing;
using Obrotro.Euem.Sems.ComLibrary;
using System.Collections;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Obrotro.GroupPolicy.GpfxObjects;


namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// SEMS Component for receiving COM Interface calls from GPFXMonitoring (the GPFX component receiving
    /// callbacks from the surrounding environment).
    /// </summary>
    /// <remarks>
    /// The SEMS GPFXMonitoring COM Interface is a marshalled by reference object. It functions as the target of
    /// COM calls from MonitoringAccessor on a per-session basis, one session per SEMS COM component. This component
    /// creates SEMS events at the request of the COM interface as it is invoked by GPFXMonitoring to report on activities
    /// as they occur.
    /// </remarks>
    internal class PerformanceMetricsReceiver : MarshalByRefObject, IPerformanceMetrics
    {

        /// <summary>
        /// ICA Roundtrip policies:
        /// Those settings apply to both client and server.
        /// </summary>
        
        // ICA roundtrip to be disabled (used both for client and server)
        public const uint IcaRoundTripCheckPeriodClientDisableValue = 0;
        /// <summary>
        /// The disable special value in the registry and policies. The client knows "disabled" as
        /// 0, so MaxValue is turned into 0 before it is passed on.
        /// </summary>
        public const uint IcaRoundTripCheckPeriodDisableValue = UInt32.MaxValue;
        // Lowest value for roundtrip check in seconds.
        // The smaller the value, the bigger the overhead is.
        public const uint IcaRoundTripCheckPeriodLowestValueInSeconds = 1;
        // The default roundtrip check value in seconds.
        // If the value is not specified the default will be used.
        public const uint IcaRoundTripCheckPeriodDefaultValueInSeconds = 15;
        // Highest value for roundtrip check in seconds.
        public const uint IcaRoundTripCheckPeriodHighestValueInSeconds = 3600;
        // The registry key controlling ICA Round trip.
        public const string IcaRoundTripCheckPeriodKeyName = "IcaRoundTripCheckPeriod";

        // Unresponsive application disable (used both for client and server)
        public const uint UnresponsiveApplicationCheckPeriodClientDisableValue = 0;
        /// <summary>
        /// The disable special value on the server side. It is also the default below, so a missing
        /// or invalid registry value ends up as the client's 0.
        /// </summary>
        public const uint UnresponsiveApplicationCheckPeriodDisableValue = UInt32.MaxValue;
        // Lowest value for unresponsive application check in seconds.
        // The smaller the value, the bigger the overhead is.
        public const uint UnresponsiveApplicationCheckPeriodLowestValueInSeconds = 1;
        // The default unresponsive application check value in seconds.
        // If the value is not specified the default will be used.
        public const uint UnresponsiveApplicationCheckPeriodDefaultValueInSeconds = UInt32.MaxValue;
        // Highest value for unresponsive application check in seconds.
        public const uint UnresponsiveApplicationCheckPeriodHighestValueInSeconds = 3600;
        // The registry key controlling Unresponsive application check.
        public const string UnresponsiveApplicationCheckPeriodKeyName = "UnresponsiveApplicationCheckPeriod";


        // Idle roundtrip disable (for the client we disable this feature)
        public const bool IcaRoundTripIdleCheckClientDisableValue = false;
        // IdleRoundTrip enable (for the client we enabled this feature)
        public const bool IcaRoundTripIdleCheckClientEnableValue = true;
        // Idle roundtrip disabled (for the server we disable this feature)
        public const uint IcaRoundTripIdleCheckDisableValue = 0;
        // Idle roundtrip enabled (for the server we enable this feature)
        public const uint IcaRoundTripIdleCheckEnableValue = 1;
        // default value for this setting (for the server we default to disabled feature)
        public const uint IcaRoundTripIdleCheckDefaultValue = 0;
        // Default registry key for this setting (for the server only)
        public const string IcaRoundTripIdlePeriodKeyName = "IcaRoundTripCheckWhenIdle";

        /// <summary>
        /// State to save about an SMC event, used while interleaving with the FMA data received.
        /// </summary>
        private struct SmcMetricSample
        {
            public readonly DateTime Timestamp;

            /// <summary>
            /// Ties the sample to the roundtrip result that carries the same sequence id.
            /// </summary>
            public readonly int SequenceId;

            public readonly int Latency;

            public readonly uint ThroughputSent;

            public readonly uint ThroughputReceived;

            public readonly uint OutputBandwidth;

            public readonly uint InputBandwidth;

            public SmcMetricSample(DateTime timestamp, int sequenceId, int latency,
                uint throughputSent, uint throughputReceived, uint outputBandwidth, uint inputBandwidth)
            {
                this.Timestamp = timestamp;
                this.SequenceId = sequenceId;
                this.Latency = latency;
                this.ThroughputSent = throughputSent;
                this.ThroughputReceived = throughputReceived;
                this.OutputBandwidth = outputBandwidth;
                this.InputBandwidth = inputBandwidth;
            }
        }

        #region Fields
        /// <summary>
        /// The ID of the session being monitored by this COM component, provided to the ctor.
        /// </summary>
        private readonly uint sessionId;

        /// <summary>
        /// The SEMS session ID.
        /// </summary>
        private readonly string semsSessionId;

        /// <summary>
        /// Used to read registry settings.
        /// </summary>
        private readonly ISemsRegistryAccessor registryAccessor;

        /// <summary>
        /// ISmcSession implementation for obtaining SMC (Session Metrics Calculator) metrics.
        /// </summary>
        private readonly ISmcSession smcSession;
        
        /// <summary>
        /// To publish EUEM events to interested parties.
        /// </summary>
        private readonly ISemsMetricsPublisher publisher;

        /// <summary>
        /// Semsinfrastructure component trace service.
        /// </summary>
        private readonly ISemsTrace trace;
        
        /// <summary>
        /// Source of timestamps for events.
        /// </summary>
        private readonly ITimestampSource timestampSource;

        /// <summary>
        /// The session management.
        /// </summary>
        private readonly ISessionActivityActivation sessionActivity;

        /// <summary>
        /// Smc latency and bandwidth samples associated with roundtrip measurements that have not yet
        /// received results.
        /// </summary>
        private readonly Queue<SmcMetricSample> recentSmcSamples;

        /// <summary>
        /// To supply the present and historical execution paths for blocked windows.
        /// </summary>
        private readonly IProcessNotificationSupport processNotification;

        /// <summary>
        /// SEMS callback, used to pass the monitoring settings on.
        /// </summary>
        private ISemsPerformanceCallback callback;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes the PerformanceMetricsReceiver with the sessionId, then register losing connection callbacks, and 
        /// initialize metrics counters classes.
        /// </summary>
        /// <param name="objectFactory">
        /// Factory for creating helper objects required by the PerformanceMetricsReceiver ctor.
        /// </param>
        /// <param name="sessionId">
        /// The session ID of the session that we want to monitor.
        /// </param>
        /// <param name="semsSessionId">
        /// The session ID of the session that we want to monitor, for tagging events published.
        /// </param>
        /// <param name="callback">
        /// The MonitoringAccessor which is used to set desired level events we need to report.
        /// </param>
        /// <param name="sessionActivity">
        /// Session Management component that provides client and session dis/connections.
        /// </param>
        /// <param name="processNotification">
        /// Process notification manager that provides a record of executable paths.
        /// </param>
        internal PerformanceMetricsReceiver(ISemsObjectFactory objectFactory, uint sessionId, string semsSessionId,
            ISemsPerformanceCallback callback, ISessionActivityActivation sessionActivity, IProcessNotificationSupport processNotification)
        {
            if (objectFactory == null)
                throw new ArgumentNullException("objectFactory", "The objectFactory parameter may not be null.");
            if (callback == null)
                throw new ArgumentNullException("callback", "The callback parameter may not be null.");
            if (sessionActivity == null)
                throw new ArgumentNullException("sessionActivity", "The sessionActivity parameter may not be null.");
            if (processNotification == null)
                throw new ArgumentNullException("processNotification");
            if (semsSessionId == null)
                throw new ArgumentNullException("semsSessionId");

            // All fields are assigned before SetSettingsViaCallback runs, because it uses the
            // callback, the registry accessor and the trace.
            this.sessionId = sessionId;
            this.semsSessionId = semsSessionId;
            registryAccessor = objectFactory.RegistryAccess;
            this.publisher = objectFactory.EventPublisher;
            this.callback = callback;
            this.trace = objectFactory.CreateISemsTrace();
            this.timestampSource = objectFactory.TimestampSource;
            // This object owns the SMC session and disposes it in closeDown.
            this.smcSession = objectFactory.CreateSmcSession(sessionId);
            this.recentSmcSamples = new Queue<SmcMetricSample>();
            this.sessionActivity = sessionActivity;
            this.processNotification = processNotification;

            //Send the initial settings for checking to the client (we discover the settings and say to GPFX what to set up).
            SetSettingsViaCallback();

            // The handlers are subscribed last, after the settings have been sent, and closeDown
            // removes them again.
            sessionActivity.ClientDisconnectionEventHandler += ClientDisconnectedHandler;
            sessionActivity.SessionTerminationEventHandler += SessionTerminatedHandler;
        }
       
        /// <summary>
        /// Sends the ICA roundtrip, idle roundtrip and unresponsive application settings to the callback.
        /// The settings are obtained from policies or from the registry, depending on the product.
        /// </summary>
        public void SetSettingsViaCallback()
        {
            // Enable ICA Roundtrip measuring within the applications and GPFX implementation.
            callback.SetIcaRoundtripPeriod(GetIcaRoundTripPeriodValue());

            // Enable ICA Unresponsive Check period within the applications and GPFX implementation.
            callback.SetUnresponsiveApplicationCheckPeriod(GetUnresponsiveApplicationPeriodValue());

            // Enable ICA RoundTrip when on idle with the applications and GPFX implementation.
            callback.SetIcaRoundtripMeasureWhenIdle(GetIcaRoundIdleBehaviour());
        }

        /// <summary>
        /// Get Unresponsive application check period.
        /// </summary>
        /// <returns>Unresponsive app check period in seconds. Returns 0 if the check unresponsive app is disabled.</returns>
        private uint GetUnresponsiveApplicationPeriodValue()
        {
            // Starts as the disable special value, so it stays disabled unless a value is read.
            uint period = UInt32.MaxValue;

            // For this product type the registry is never read, and the check is always sent as
            // disabled (0).
            if (ProductInformation.Product == ProductType.XenDesktop)
            {
                // Desktops use the disable value.
                period = UInt32.MaxValue;
            }
            else
            {
                // Get the value from the registry
                period = registryAccessor.GetDwordEntry(UnresponsiveApplicationCheckPeriodKeyName, UInt32.MaxValue);
            }
            
            // Example: a missing registry entry returns the default MaxValue and is sent to the
            // client as 0.
            if (period == UInt32.MaxValue)
            {
                this.trace .WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.UnresponsiveApplication,
                        "Unresponsive Application check period value (taken from registry for XenApp) {0} is equal to the disable special value.", period);
                period = PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodClientDisableValue;
            }
            else
            {
                // Valid range is 1 to 3600 seconds. Example: 0 or 7200 falls back to the default,
                // which is the disable value, so the client receives 0.
                if( (period < PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodLowestValueInSeconds) ||
                    (period > PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodHighestValueInSeconds))
                {
                    //If outside the limits we impose, use the default value.
                    this.trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.UnresponsiveApplication,
                            "Unresponsive Application check period value taken from registry {0} was outside boundaries {1} to {2} so using default value of {3}.",
                            period, PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodLowestValueInSeconds,
                            PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodHighestValueInSeconds, PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodDefaultValueInSeconds);
                    period = PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodDefaultValueInSeconds;
                    // the default is the disable special value, which the client knows as its own disable value
                    if (period == PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodDisableValue)
                    {
                        period = PerformanceMetricsReceiver.UnresponsiveApplicationCheckPeriodClientDisableValue;
                    }
                }
                else
                {
                    //Value is valid.
                    this.trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.UnresponsiveApplication,
                            "Unresponsive Application check period value taken from registry {0} is valid.", period );                    
                }
            }

            return period;
        }

        /// <summary>
        /// Get ICA round trip measurement period.
        /// </summary>
        /// <returns>Period in seconds. Returns 0 if roundtrip check is not enabled.</returns>
        private uint GetIcaRoundTripPeriodValue()
        {
            // Stays MaxValue when the policy is disabled or cannot be read, and the client then
            // receives 0.
            uint period = UInt32.MaxValue;

            // Get ICAROundTrip settings (this will get the period as well).
            bool IcaRoundTripEnableValue = false;

            // Read new policy values from the appropriate registry location...
            try
            {

                // The monitoring settings are shared and loaded on first use by whichever caller
                // finds them missing.
                if (MonitoringAccessors.Settings == null)
                {
                    MonitoringAccessors.Initialize(false);
                }
                IcaRoundTripEnableValue = Convert.ToBoolean(MonitoringAccessors.Settings.IcaRoundTripCheckEnabled);
                if (IcaRoundTripEnableValue)
                {
                    period = (uint)MonitoringAccessors.Settings.IcaRoundTripCheckPeriod;
                }
                this.trace
                    .WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.IcaRoundtrip, "Retrieving ICA RoundTrip settings from Policies:" + IcaRoundTripEnableValue.ToString() + " " + period.ToString());
            }
            catch (Exception ex)
            {
                this.trace.
                    WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.IcaRoundtrip, "Error retrieving ICA RoundTrip settings from Policies:" + ex.ToString());
            }

            // Examples: policy disabled gives 0, enabled with 30 gives 30, enabled with 0 or 7200
            // gives 15. An out-of-range value here falls back to a working default, unlike the
            // unresponsive check, whose default disables it.
            if (period == UInt32.MaxValue)
            {
                this.trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.IcaRoundtrip,
                        "ICA RoundTrip check period value taken from registry or Pica configuration {0} is equal to the disable special value.",period);
                period = PerformanceMetricsReceiver.IcaRoundTripCheckPeriodClientDisableValue;
            }
            else
            {
                if (period < PerformanceMetricsReceiver.IcaRoundTripCheckPeriodLowestValueInSeconds ||
                    period > PerformanceMetricsReceiver.IcaRoundTripCheckPeriodHighestValueInSeconds)
                {
                    //If outside the limits we impose, use the default value.
                    this.trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.IcaRoundtrip,
                            "ICA RoundTrip check period value taken from registry or Pica configuration {0} was outside boundaries {1} to {2} so using default value of {3}.",
                            period, PerformanceMetricsReceiver.IcaRoundTripCheckPeriodLowestValueInSeconds,
                            PerformanceMetricsReceiver.IcaRoundTripCheckPeriodHighestValueInSeconds, PerformanceMetricsReceiver.IcaRoundTripCheckPeriodDefaultValueInSeconds);
                    period = PerformanceMetricsReceiver.IcaRoundTripCheckPeriodDefaultValueInSeconds;
                }
                else
                {
                    //Value is valid, do nothing.
                    this.trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.IcaRoundtrip,
                            "ICA RoundTrip check period value taken from registry or Pica configuration {0} is valid.", period);
                }
            }

            return period;
        }

        /// <summary>
        /// Get the ICA Round trip behavior when user is idle.
        /// </summary>
        /// <returns>True If a round trip should be used when user is idle.</returns>
        private bool GetIcaRoundIdleBehaviour()
        {
            // Stays disabled when the policy is off or cannot be read.
            uint value = IcaRoundTripIdleCheckDisableValue;

            // Read new policy values from the appropriate registry location...
            try
            {
                if (MonitoringAccessors.Settings == null)
                {
                    MonitoringAccessors.Initialize(false);
                }
                if (Convert.ToBoolean(MonitoringAccessors.Settings.IcaRoundTripCheckWhenIdle))
                    value = IcaRoundTripIdleCheckEnableValue;
            }
            catch (Exception ex)
            {
                this.trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.IcaRoundtrip, "Error retrieving ICA RoundTrip settings from Portica:" + ex.ToString());
            }
            
            // Maps the server's 0/1 setting onto the client's false/true.
            if (value == IcaRoundTripIdleCheckDisableValue)
            {
                this.trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.IcaRoundtrip,
                        "ICA RoundTrip on idle value taken from registry or Pica configuration {0} is equal to the disable value.", value);
                return IcaRoundTripIdleCheckClientDisableValue;
            }
            else
            {
                this.trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.IcaRoundtrip,
                        "ICA RoundTrip on idle value taken from registry or Pica configuration {0} implies roundtrip enabled when idle.", value);
                return IcaRoundTripIdleCheckClientEnableValue;
            }
        }

        /// <summary>
        /// Sets the SEMS callback.
        /// </summary>
        /// <param name="callback">The SemsPerformanceCallback to log metrics with</param>
        public void SetCallback(ISemsPerformanceCallback callback)
        {
            // Accepts null. SetSettingsViaCallback needs a non-null callback, so after
            // UnregisterSessionCallback it can only run once a new callback has been set here.
            this.callback = callback;
        }

        /// <summary>
        /// SEMS callback.
        /// </summary>
        public ISemsPerformanceCallback Callback
        {
            get
            {
                return this.callback;
            }
        }
        #endregion

        #region Methods - SEMS api and other internal
        private void SampleSmcValues(int sequenceId)
        {
            // This timestamp is the start of the measurement, and it is the timestamp later
            // published with the roundtrip result.
            SmcMetricSample sample = new SmcMetricSample(timestampSource.Timestamp, sequenceId,
                this.smcSession.Latency,
                this.smcSession.ThroughputSent,
                this.smcSession.ThroughputReceived,
                this.smcSession.OutputBandwidth,
                this.smcSession.InputBandwidth);
            this.recentSmcSamples.Enqueue(sample);

            trace.WriteLine(SemsTraceComponent.MetricProcessing, SemsTraceMetric.IcaRoundtrip,
                "SampleSmcValues : sampled for sequence {0}, at {1}, latency:{2}, usedBwOut:{3}, usedBwIn:{4}, availBwOut:{5}, availBwIn:{6}",
                sequenceId, sample.Timestamp, sample.Latency, sample.ThroughputSent, sample.ThroughputReceived, sample.OutputBandwidth, sample.InputBandwidth);
        }
        
        private void PublishMetrics(int roundtripTimeInMs, int[] elementValues)
        {
            // Queue.Dequeue throws on an empty queue, so every caller first makes sure a sample is
            // waiting. The oldest sample is always the one paired with the result, which keeps
            // samples and results in sequence order.
            SmcMetricSample interleavedSample = recentSmcSamples.Dequeue();

            trace.WriteLine(SemsTraceComponent.MetricPublication, SemsTraceMetric.IcaRoundtrip,
                "Publishing performance metrics: session:{0}, at {1}, ICA roundtrip:{2}, latency:{3}, usedBwSent:{4}, usedBwRcv:{5}, availBwOut:{6}, availBwIn:{7}",
                sessionId, interleavedSample.Timestamp, roundtripTimeInMs,
                interleavedSample.Latency, interleavedSample.ThroughputSent, interleavedSample.ThroughputReceived,
                interleavedSample.OutputBandwidth, interleavedSample.InputBandwidth);

            // The event carries the sample's timestamp and SMC values together with the roundtrip
            // time, so network figures and roundtrip describe the same moment.
            SemsMetricsPublishingEventArgs eventArgs
                = new SemsRoundtripEventArgs(interleavedSample.Timestamp, sessionId, this.semsSessionId, roundtripTimeInMs,
                                             interleavedSample.Latency, interleavedSample.ThroughputSent,
                                             interleavedSample.ThroughputReceived, interleavedSample.OutputBandwidth,
                                             interleavedSample.InputBandwidth, elementValues );
            publisher.Publish(this, eventArgs);
        }

        private void flushSmcData()
        {
            while (this.recentSmcSamples.Count > 0)
            {
                // Each remaining sample is published as unavailable, so every started measurement
                // still yields exactly one event. The loop ends because PublishMetrics dequeues
                // one sample per call.
                PublishMetrics(SemsRoundtripEventArgs.RoundtripUnavailable, null);
            }
        }

        private void closeDown()
        {
            // Removes the handlers added in the constructor so the session manager no longer calls
            // this object.
            this.sessionActivity.ClientDisconnectionEventHandler -= ClientDisconnectedHandler;
            this.sessionActivity.SessionTerminationEventHandler -= SessionTerminatedHandler;
            this.smcSession.Dispose();
        }

        private void checkCorrectSessionId(int sessionIdParam)
        {
            // The stored id is compared as an int. A call for any other session is rejected before
            // any state changes.
            if (sessionIdParam != (int)this.sessionId)
                throw new ArgumentException("sessionIdParam");
        }
        #endregion

        #region IPerformanceMetrics comInterface members
        // Implementation of the component function required by the COM interface definition.
        
        public void NotifyIcaRoundtripMeasurement(int sessionIdParam, int sequenceId)
        {
            checkCorrectSessionId(sessionIdParam);
            
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.IcaRoundtrip,
                "NotifyIcaRoundtripMeasurement : session {0} measuring for sequence {1}",
                sessionIdParam, sequenceId);

            // Refresh the SMC session object
            this.smcSession.Refresh();

            if (this.recentSmcSamples.Count > 0)
            {
                // Only the head is compared, so a reused id is detected only when it belongs to
                // the oldest waiting sample. The stale sample is published as unavailable so that
                // the new sample can take the id.
                if (this.recentSmcSamples.Peek().SequenceId == sequenceId)
                {
                    //There is already a sample for this sequenceId - the client has probably timed out the previous measurement
                    //and reused the id - the previous result is lost.
                    PublishMetrics(SemsRoundtripEventArgs.RoundtripUnavailable, null);
                }
            }

            // The sample is taken after the refresh, so it holds the SMC values at the moment the
            // measurement starts.
            SampleSmcValues(sequenceId);
        }

        public void RecordIcaRoundtripResult(int sessionIdParam, int roundtripTimeInMs, int sequenceId, int[] elementValues)
        {
            checkCorrectSessionId(sessionIdParam);
            
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.IcaRoundtrip,
                "RecordIcaRoundtripResult : session {0} received roundtrip result {1} ms for sequence {2}",
               sessionIdParam, roundtripTimeInMs, sequenceId);

            // Sequence ids are taken to rise, so a result for sequence N means every older
            // measurement will never get a result; each of those is published as unavailable.
            // Example: queue 4, 5, 6 with a result for 6 gives 4 and 5 as unavailable, then 6 with
            // the time.
            while (this.recentSmcSamples.Count > 0 && this.recentSmcSamples.Peek().SequenceId < sequenceId)
            {
                PublishMetrics(SemsRoundtripEventArgs.RoundtripUnavailable, null);
            }
            // After the drop, the head must be the sample for this exact sequence. Example: queue
            // 4, 6 with a result for 5 publishes 4 as unavailable and then throws, leaving 6
            // queued. A result for an id older than the head also throws and changes nothing.
            if (this.recentSmcSamples.Count == 0 || this.recentSmcSamples.Peek().SequenceId != sequenceId)
            {
                throw new InvalidOperationException("sequence mismatch");
            }

            PublishMetrics(roundtripTimeInMs, elementValues);
        }

        public void RecordAutoreconnects(int sessionIdParam, int reconnectCount, EUEMVDReconnectType reconnectType)
        {
            checkCorrectSessionId(sessionIdParam);

            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Autoreconnects,
                "RecordAutoreconnects : session {0} received notification of {1} auto-reconnections",
                sessionIdParam, reconnectCount);
            
            if (EUEMVDReconnectType.eRTSessionReconnect == reconnectType)
            {
                // Only a session reconnect is passed to the session manager. The autoreconnect
                // event is published for both reconnect types.
                sessionActivity.SessionReconnected(this);
            }

            SemsMetricsPublishingEventArgs eventArgs 
                = new SemsAutoreconnectEventArgs(timestampSource.Timestamp, sessionId, semsSessionId, reconnectCount, reconnectType);
            publisher.Publish(this, eventArgs);
        }

        public void RecordUnresponsiveApplication(int sessionIdParam, int cookie, string windowTitle, UInt32 processId, int unresponsiveState)
        {
            checkCorrectSessionId(sessionIdParam);

            // Only 0, 1 and 2 map onto UnresponsiveState. Any other value throws before anything
            // is published.
            if (0 > unresponsiveState || 3 <= unresponsiveState)
                throw new ArgumentOutOfRangeException("unresponsiveState");
            SemsUnresponsiveApplicationEventArgs.UnresponsiveState state = (SemsUnresponsiveApplicationEventArgs.UnresponsiveState)unresponsiveState;
            // The window title may be null only when the window has become unblocked.
            if (SemsUnresponsiveApplicationEventArgs.UnresponsiveState.Unblocked != state && null == windowTitle)
               throw new ArgumentNullException("windowTitle");
            
            IList<string> executionPathList = this.processNotification.GetProcessExecutionPaths(processId);
            // An empty path list is replaced by a placeholder, so executionPathList[0] below is
            // valid and the event always carries at least one path.
            if (executionPathList.Count == 0)
                executionPathList = new string[] { "<unknown>" };
            
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.UnresponsiveApplication,
                "RecordUnresponsiveApplication : session {0} received notification of blocked window '{1}', cookie {2}, owned by process {3} '{5}', state now {4}",
                sessionIdParam, windowTitle, cookie, processId, unresponsiveState, executionPathList[0]);

            SemsMetricsPublishingEventArgs eventArgs = new SemsUnresponsiveApplicationEventArgs(timestampSource.Timestamp,
                sessionId, semsSessionId, cookie, state, windowTitle, executionPathList);
            publisher.Publish(this, eventArgs);
        }

        public void UnregisterSessionCallback()
        {
            // A second unregister throws rather than passing silently.
            if (this.callback == null)
            {
                throw new InvalidOperationException("SEMS performance callback already unregistered");
            }

            this.callback = null;
        }

        /// <summary>
        /// Handler to respond to an event raised by the session manager when the client disconnects.
        /// </summary>
        /// <param name="sender">The subscriber that raised the event.</param>
        /// <param name="e">The arguments associated with the event.</param>
        internal void ClientDisconnectedHandler(object sender, SemsClientDisconnectionNotificationEventArgs e)
        {
            flushSmcData();

            // The samples are flushed before the SMC session is invalidated. The receiver stays
            // subscribed and keeps its SMC session, so it can still be used after a client
            // disconnect, unlike after termination.
            this.smcSession.Invalidate();
        }

        /// <summary>
        /// Handles an event raised by the session manager when the session disconnects.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        internal void SessionDisconnectedHandler(Object sender, EventArgs e)
        {
            flushSmcData();

            closeDown();
        }

        /// <summary>
        /// Handles an event raised by the session manager when the session is terminated.
        /// </summary>
        /// <param name="sender">The subscriber that raised the event.</param>
        /// <param name="e">The arguments associated with the event.</param>
        internal void SessionTerminatedHandler(Object sender, EventArgs e)
        {
            // Pending samples are published before closeDown removes the handlers and disposes the
            // SMC session, so none are lost at termination.
            flushSmcData();

            closeDown();
        }
        #endregion
    }
}
