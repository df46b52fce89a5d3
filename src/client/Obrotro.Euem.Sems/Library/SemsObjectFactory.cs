using System;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Library.MethodCallProcessing;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    //  This class is designed to provide factory methods for all the objects which are exposed
    //  as part of the Framework, allowing us a nice method of 'dependency injection' to assist
    //  us with unit testing. See http://en.wikipedia.org/wiki/Dependency_injection for more detail
    //  on dependency injection implementations.
    internal class SemsObjectFactory : ISemsObjectFactory, IDisposable
    {
        private readonly SemsTrace semsTrace;
        private readonly SemsLog log;
        /// <summary>
        /// This field is not readonly because the queue is created lazily by
        /// SingletonIMethodCallProcessingQueue.
        /// </summary>
        private MethodCallProcessingQueue processingQueue;
        private readonly ISemsMetricsPublisher publisher;
        private readonly IComClassFactoryRegistration comRegistrar;
        private readonly RegistryAccess registryAccessor;
        private readonly IPluginLoader pluginLoader;
        private readonly ISemsExternalSmcProvider smcProvider;
        private readonly ITimestampSource timestampSource;
        private readonly IDeviceExternalSupport extDeviceSupport;
        private readonly IExternalPathMapping extPathMappingSupport;
        private readonly IExternalWtsSupport extWTSSupport;

        /// <summary>
        /// All nine dependencies are required. RegistryAccess, SemsMetricsPublisher and
        /// PluginLoader receive this factory while it is still being built. The trace, log and
        /// external supports are assigned before them, but comRegistrar, smcProvider and
        /// timestampSource only after, so those three are still null if read from inside those
        /// constructors.
        /// </summary>
        internal SemsObjectFactory(
            ISemsExternalTrace externalTrace,
            ISemsExternalEventLog log,
            IComClassFactoryRegistration comRegistrar,
            ISemsExternalRegistryAccess extRegistry,
            ISemsExternalSmcProvider smcProvider,
            ITimestampSource timestampSource,
            IDeviceExternalSupport extDeviceSupport,
            IExternalPathMapping extPathMappingSupport,
            IExternalWtsSupport extWTSSupport)
        {
            if (externalTrace == null)
            {
                throw new ArgumentNullException("externalTrace");
            }
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }
            if (comRegistrar == null)
            {
                throw new ArgumentNullException("comRegistrar");
            }
            if (extRegistry == null)
            {
                throw new ArgumentNullException("extRegistry");
            }
            if (smcProvider == null)
            {
                throw new ArgumentNullException("smcProvider");
            }
            if (timestampSource == null)
            {
                throw new ArgumentNullException("timestampSource");
            }
            if (extDeviceSupport == null)
            {
                throw new ArgumentNullException("extDeviceSupport");
            }
            if (extPathMappingSupport == null)
            {
                throw new ArgumentNullException("extPathMappingSupport");
            }
            if (extWTSSupport == null)
            {
                throw new ArgumentNullException("extWTSSupport");
            }

            this.extDeviceSupport = extDeviceSupport;
            this.extPathMappingSupport = extPathMappingSupport;
            this.extWTSSupport = extWTSSupport;

            this.semsTrace = new SemsTrace(externalTrace);
            this.log = new SemsLog(log, extRegistry);
            registryAccessor = new RegistryAccess(this, extRegistry);
            // The publisher must exist before the plugin loader, which takes it as an argument.
            publisher = new SemsMetricsPublisher(this);
            pluginLoader = new PluginLoader(this, publisher, registryAccessor);
            this.comRegistrar = comRegistrar;
            this.smcProvider = smcProvider;
            this.timestampSource = timestampSource;
        }

        // Returns the shared instance of ISemsTrace
        public ISemsTrace CreateISemsTrace()
        {
            // The same instance is returned on every call, despite the Create prefix.
            return this.semsTrace;
        }

        /// <summary>
        /// Any object that is not a PerformanceMetricsReceiver is ignored without error. The
        /// callback is replaced before settings are pulled through it, and both calls run directly
        /// rather than through the processing queue.
        /// </summary>
        public void UpdateCallbackOfPerformanceMetrics(IPerformanceMetrics performanceMetricsInstance, ISemsPerformanceCallback callback)
        {
            //this function is intended to update only the callback interface and other dependent properties whose value needs to be updated upon receiving the callback notification from monitored app.
            //ideally 1+ metric should be directly reported (bypass smc visa and mcs layers) to the sems since monitored application may not be always be "registered" at SMC.
            var details = typeof(PerformanceMetricsReceiver).IsInstanceOfType(performanceMetricsInstance) ? (PerformanceMetricsReceiver)performanceMetricsInstance : null;
            if (details != null)
            {
                details.SetCallback(callback);
                details.SetSettingsViaCallback();
            }
        }

		// Creates a new instance of IPerformanceMetrics
		public IPerformanceMetrics CreatePerformanceMetrics(uint sessionId, string semsSessionId, ISemsPerformanceCallback callback, ISessionActivityActivation sessionActivity, IProcessNotificationSupport processNotification)
		{
			// encapsulate the performance metrics COM object
			PerformanceMetricsReceiver r = new PerformanceMetricsReceiver(this, sessionId, semsSessionId, callback, sessionActivity, processNotification);


			// put it behind a queue that will serialize method calls from COM into single threaded behaviour
			RedirectMethodCallsThroughProcessingQueue<PerformanceMetricsReceiver> q = new RedirectMethodCallsThroughProcessingQueue<PerformanceMetricsReceiver>
				(this, this.SingletonIMethodCallProcessingQueue, r, typeof(IPerformanceMetrics));

			// return the result to the instance manager
			return (IPerformanceMetrics)q.GetTransparentProxy();
		}

        // Creates a new instance of ISessionStatus
        public ISessionStatus CreateSessionStatus(uint sessionId, string semsSessionId, ISemsUserNameProvider userNameProvider, ISessionActivityActivation sessionActivity, IProcessNotificationSupport processNotification)
        {
            // encapsulate the session status COM object
            SessionStatusReceiver r = new SessionStatusReceiver(semsSessionId, this, this.publisher, this.timestampSource, sessionActivity, userNameProvider, processNotification);


            // put it behind a queue that will serialize method calls from COM into single threaded behaviour
            RedirectMethodCallsThroughProcessingQueue<SessionStatusReceiver> q = new RedirectMethodCallsThroughProcessingQueue<SessionStatusReceiver>
                (this, this.SingletonIMethodCallProcessingQueue, r, typeof(ISessionStatus));

            // return the result to the instance manager
            return (ISessionStatus)q.GetTransparentProxy();
        }


		// Creates a new instance of IClientStartupMetrics
		public IClientStartupMetrics CreateClientStartupMetrics(string semsSessionId)
		{
			// encapsulate the client startup times COM object
			ClientStartupTimesReceiver r = new ClientStartupTimesReceiver(this, this.publisher, this.timestampSource, semsSessionId);

			// put it behind a queue that will serialize method calls from COM into single threaded behaviour
			RedirectMethodCallsThroughProcessingQueue<ClientStartupTimesReceiver> q = new RedirectMethodCallsThroughProcessingQueue<ClientStartupTimesReceiver>
				(this, this.SingletonIMethodCallProcessingQueue, r, typeof(IClientStartupMetrics));

			// return the result to the instance manager
			return (IClientStartupMetrics)q.GetTransparentProxy();
		}

		/// <summary>
		/// This returns the bare receiver. Serialization through the queue is added only by
		/// CreateServerStartupQueuingProxy.
		/// </summary>
		public IServerStartupReceiver CreateServerStartupReceiver(uint sessionId, string semsSessionId, string winstationName, ISessionActivity sessionActivity, IProcessNotificationSupport processNotification)
		{
			return new ServerStartupTimesReceiver(this, this.publisher, this.timestampSource, sessionActivity, processNotification, sessionId, semsSessionId, winstationName);
		}

		/// <summary>
		/// Only objects built by CreateServerStartupReceiver can be wrapped. Any other
		/// IServerStartupReceiver is rejected with ArgumentException.
		/// </summary>
		public IServerStartupMetrics CreateServerStartupQueuingProxy(IServerStartupReceiver obj)
		{
			// test to see if we've been passed null
			if (obj == null) { throw new ArgumentNullException("obj"); }

			ServerStartupTimesReceiver receiver = obj as ServerStartupTimesReceiver;
			if (receiver == null)
			{
				throw new ArgumentException("Object to be proxied must be a ServerStartupReciever", "obj");
			}

			// put it behind a queue that will serialize method calls from COM into single threaded behaviour
			RedirectMethodCallsThroughProcessingQueue<ServerStartupTimesReceiver> q = new RedirectMethodCallsThroughProcessingQueue<ServerStartupTimesReceiver>
				(this, this.SingletonIMethodCallProcessingQueue, receiver, typeof(IServerStartupMetrics));

			return (IServerStartupMetrics)q.GetTransparentProxy();
		}

        // create an instance of session activity
        public ISessionActivityActivation CreateSessionActivity()
        {
            return new SessionActivity();
        }

        /// <summary>
        /// A singleton class factory for registering the COM server object (used to start sems)
        /// </summary>
        public IComClassFactoryRegistration SingletonComClassFactory
        {
            get
            {
                return this.comRegistrar;
            }
        }

        public ISemsLog SemsLog
        {
            get
            {
                return this.log;
            }
        }

        /// <summary>
        /// Each call builds a new COM instance.
        /// </summary>
        public ISemsComInstance CreateSemsComInstance()
        {
            return new SemsComInstance(this);
        }

        public IProcessNotificationSupport CreateProcessNotificationSupport(ISessionManager comInstance)
        {
            return new ProcessNotificationSupport(this, this.extDeviceSupport, comInstance);
        }

        public ISemsProcessPathMapper CreateISemsProcessPathMapper()
        {
            return new SemsProcessPathMapper(this, this.extPathMappingSupport);
        }

        public ISemsProcessTree CreateISemsProcessTree()
        {
            return new SemsProcessTree(this);
        }

        /// <summary>
        /// pluginClass needs a public parameterless constructor and must implement
        /// ISemsPublishPlugin, otherwise the cast throws InvalidCastException.
        /// </summary>
        public ISemsPublishPlugin CreatePluginInstance(Type pluginClass)
        {
            return (ISemsPublishPlugin)Activator.CreateInstance(pluginClass);
        }

        public ISemsRegistryAccessor RegistryAccess
        {
            get { return registryAccessor; }
        }

        public IPluginLoader PluginLoader
        {
            get { return pluginLoader; }
        }

        /// <summary>
        /// Each call asks the provider; nothing is cached here.
        /// </summary>
        public ISmcSession CreateSmcSession(uint sessionId)
        {
            return smcProvider.GetSmcSession(sessionId);
        }

        public ITimestampSource TimestampSource
        {
            get { return timestampSource; }
        }

        public ISemsMetricsPublisher EventPublisher
        {
            get { return publisher; }
        }

        public IExternalWtsSupport ExternalWTSSupport { get { return this.extWTSSupport; } }

        #region IDisposable Members

        /// <summary>
        /// The first read creates and starts the queue. Every queuing proxy built by this factory
        /// shares it, so calls into all receivers run one at a time on it.
        /// </summary>
        public IMethodCallProcessingQueue SingletonIMethodCallProcessingQueue
        {
            get
            {
                // If no queue is currently set, then create and start a method call processing queue
                if (processingQueue == null)
                {
                    processingQueue = new MethodCallProcessingQueue(this);
                    this.processingQueue.Start();
                }

                return processingQueue;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not used, so the finalizer path disposes the same members. The
        /// queue is disposed only if it was ever read into existence.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.registryAccessor.Dispose();
            this.pluginLoader.Dispose();
            if (this.processingQueue != null)
            {
                this.processingQueue.Dispose();
            }
        }
        #endregion
    }
}
