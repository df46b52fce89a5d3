using System;
using System.Globalization;
using System.Collections.Generic;
using System.Reflection;

using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.Tracing;
using Obrotro.Euem.Sems.Library.Logging;


namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Loads and unloads plugins
    /// </summary>
    class PluginLoader : IPluginLoader, IDisposable
    {
        #region Member Fields

        private readonly ISemsMetricsPublisher publisher;
        private readonly ISemsTrace trace;
        private readonly ISemsLog log;

        /// <summary>
        /// Holds one record per plugin that is still loaded. After LoadAllPlugins returns, only
        /// plugins that both loaded and initialized remain. Each record here owns its plugin
        /// instance and config accessor, and both are disposed on unload.
        /// </summary>
        private readonly ICollection<PluginRecord> plugins;

        /// <summary>
        /// Entry to get the assemblies to load in the registry config
        /// </summary>
        public  const string PluginsSubkey = "Plugins";

        /// <summary>
        /// Entry to get the assembly name for a plugin
        /// </summary>
        public const string AssemblyFileEntry = "AssemblyFile";

        private readonly ISemsRegistryAccessor   registryAccessor;

        /// <summary>If the class has been disposed</summary>
        private bool disposed;

        // count of the number of plugins that failed to load during the LoadAllPlugins method
        private uint pluginsThatFailedToLoadCount;

        /// <summary>Factory for creating framework components and helpers</summary>
        private ISemsObjectFactory  factory;

        #endregion

        #region Construction / Destruction

        /// <summary>
        /// Instantiates an instance of the class
        /// </summary>
        /// <param name="factory">The factory instance.</param>
        /// <param name="publisher">The metrics publisher instance.</param>
        /// <param name="registryAccessor">The REgistry access instance</param>
        internal PluginLoader(ISemsObjectFactory factory, ISemsMetricsPublisher publisher, ISemsRegistryAccessor registryAccessor)
        {
            // All three dependencies are required. A null argument stops construction before any
            // component is created.
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }
            if (publisher == null)
            {
                throw new ArgumentNullException("publisher");
            }
            if (registryAccessor == null)
            {
                throw new ArgumentNullException("registryAccessor");
            }

            this.factory = factory;

            // Create our components
            this.trace = factory.CreateISemsTrace();
            // The log is a shared instance read from the factory, while the trace is created fresh
            // for this loader.
            this.log = factory.SemsLog;
            this.publisher = publisher;
            this.registryAccessor = registryAccessor;
            plugins = new List<PluginRecord>();
        }

        /// <summary>
        /// Dispose of the resources used by the plugin loader, and unload the plugins
        /// </summary>
        void IDisposable.Dispose()
        {
            // Because this Dispose is an explicit interface implementation, callers reach it only
            // through IDisposable.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of resources used by this object
        /// </summary>
        /// <param name="disposing">Set to <see langword="True" /> if <see cref="Dispose()" /> 
        /// was called.  Set to <see langword="False" /> if object finalization (destruction) to
        /// see if the instance requires disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag is set before unloading. A second call, or a call after an unload that
            // threw, therefore does not unload again.
            if (disposed)
                return;

            disposed = true;

            // Plugins are unloaded whatever the value of disposing.
            InternalUnloadAllPlugins();
        }

        #endregion

        #region IPluginLoader Members

        /// <summary>
        /// Load and initialize all plugins.
        /// </summary>
        /// <returns>The number of plugins that were found, loaded and initialized.</returns>
        public UInt32 LoadAllPlugins()
        {
            if (disposed)
                throw new ObjectDisposedException("PluginLoader");

            // Open the registry tree that contains the plugin information
            ISemsRegistryAccessor   pluginsAccessor = this.registryAccessor.OpenSubKey(PluginsSubkey);
            // Without the Plugins subkey no plugin can be found, so the failure is traced and
            // thrown and nothing is loaded.
            if (pluginsAccessor == null)
            {
                // Whoa, fundamental failure of the entire system
                String errorMessage = String.Format(CultureInfo.CurrentCulture, "Failed to load the Plugin Loader's registry subkey '{0}'.  " +
                    "This should be present at installation.", PluginsSubkey);
                this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated, errorMessage);
                throw new PluginLoaderException(errorMessage);
            }

            // Records that fail to load are collected here and removed after enumeration. Their
            // number becomes the failure count.
            List<PluginRecord>  pluginsToRemove = new List<PluginRecord>();

            // The registry tree contains tree entries.  All subkeys should be plugins.  Enumerate the
            // subkeys and initialise each one.
            foreach (String pluginName in pluginsAccessor.SubKeys)
            {
                trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                    "Loading plugin {0}", pluginName);

                // The record is added before loading is tried, so a failed plugin stays in the
                // list until the removal loop below.
                PluginRecord pluginRecord = new PluginRecord(pluginName);
                this.plugins.Add(pluginRecord);

                try
                {
                    // If OpenSubKey throws, configAccessor stays null, which the removal loop
                    // checks for. If it returns null, LoadAssembly throws and the catch below
                    // handles it.
                    pluginRecord.configAccessor = pluginsAccessor.OpenSubKey(pluginName);
                    LoadAssembly(pluginRecord);
                }
                catch (Exception e)
                {
                    trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                        "Exception during plugin discovery: {0}", e);
                    // One failing plugin does not stop the others. The warning carries the
                    // plugin's subkey name.
                    this.log.LogWarning(LogId.PluginLoaderFailed, pluginName);
                    pluginsToRemove.Add(pluginRecord);
                }
            }// END   "Plugin loading loop"

            // dispose of the Plugins subkey registry accessor
            pluginsAccessor.Dispose();

            // set the number of plugins that failed to load
            this.pluginsThatFailedToLoadCount = (uint) pluginsToRemove.Count;

            // dispose and remove any plugins that failed to load
            foreach (PluginRecord pluginRecord in pluginsToRemove)
            {
                // the accessor is missing when the plugin's subkey could not be opened
                if (pluginRecord.configAccessor != null)
                {
                    // A plugin that failed here never reached initialization, so only its accessor
                    // needs disposing.
                    pluginRecord.configAccessor.Dispose();
                }
                this.plugins.Remove(pluginRecord);
            }

            // Discovered is loaded plus failed. For example, 5 subkeys with 2 failures trace
            // "Discovered 5 plugins and successfully loaded 3".
            trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                "Discovered {0} plugins and successfully loaded {1}", plugins.Count + this.pluginsThatFailedToLoadCount, plugins.Count);

            UInt32 pluginCount = (UInt32)this.plugins.Count;
            // initialize the plugins, store those plugins that were initialized ok
            if (pluginCount > 0)
            {
                // Initialization is skipped when nothing loaded, and 0 is returned.
                pluginCount = InitializeAllPlugins();
            }

            // Counts only plugins that both loaded and initialized.
            return pluginCount;
        }

        /// <summary>
        /// Initializes all loaded plugins. Any that fail to initialize are removed from the list.
        /// </summary>
        /// <returns>The number of plugins that were found, loaded and initialized.</returns>
        private UInt32 InitializeAllPlugins()
        {
            // Loop to initialize the each loaded plugin
            List<PluginRecord>  badPlugins = new List<PluginRecord>();
            // The list is only read in this loop, because changing a List inside its own foreach
            // throws. Failed records are removed in the loop below.
            foreach (PluginRecord pluginRecord in plugins)
            {
                try
                {
                    this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated, "Initialising {0}", pluginRecord.name);
                    // Every plugin gets the same publisher and its own config accessor.
                    pluginRecord.pluginInstance.Initialize(this.publisher, pluginRecord.configAccessor);
                }
                catch (Exception e)
                {
                    this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                        "Exception during plugin initialization: {0}", e);
                    // log an error message
                    this.log.LogWarning(LogId.PluginLoaderFailed, pluginRecord.name);
                    // Mark the badly initialized plugin for removal
                    badPlugins.Add(pluginRecord);
                }
            }// END  "Loop to initialize the each plugin"

            // Update the number of badly loaded plugins
            pluginsThatFailedToLoadCount = pluginsThatFailedToLoadCount + (UInt32)badPlugins.Count;

            // Loop to dispose and remove badly initialized plugin records
            foreach (PluginRecord pluginRecord in badPlugins)
            {
                // A plugin that throws while disposing is only traced, so its accessor is still
                // disposed and the remaining failures are still cleaned up.
                try
                {
                    // Ask the badly loaded plugin to cleanup
                    pluginRecord.pluginInstance.Dispose();
                }
                catch (Exception e)
                {
                    this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                        "Failed plugin {0} threw an exception during plugin dispose: {1}", pluginRecord.name, e);
                }
                // The accessor is non-null here, since only records that loaded reach
                // initialization.
                pluginRecord.configAccessor.Dispose();
                this.plugins.Remove(pluginRecord);
            }// END "Loop to dispose and remove badly initialized plugin records"

            // The total covers this phase only. For example, 3 loaded with 1 failing traces "2 of
            // 3"; load failures are not included.
            this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                "Finished initializing plugins; {0} of {1} successfully initialised", plugins.Count, plugins.Count + badPlugins.Count);

            if (plugins.Count == 0)
            {
                trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated, "All plugins failed initialization");
            }

            return (UInt32)plugins.Count;
        }

        /// <summary>
        /// Unload all plugins.
        /// </summary>
        public void UnloadAllPlugins()
        {
            if (disposed)
                throw new ObjectDisposedException("PluginLoader");

            InternalUnloadAllPlugins();
        }

        /// <summary>Unload all plugins</summary>
        private void InternalUnloadAllPlugins()
        {
            // Each plugin is disposed before its accessor. A plugin whose Dispose throws is traced
            // and logged by type name, and the loop goes on.
            foreach (PluginRecord pluginRecord in this.plugins)
            {
                try
                {
                    trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated, "Unloading plugin '{0}'", pluginRecord.pluginInstance);
                    pluginRecord.pluginInstance.Dispose();
                }
                catch (Exception e)
                {
                    trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                        "Unloading of plugin '{0}' failed: {1}", pluginRecord.pluginInstance, e);
                    this.log.LogWarning(LogId.PluginLoaderUnloadFailed, pluginRecord.pluginInstance.GetType().ToString());
                }

                // The accessor is disposed even when the plugin's Dispose threw.
                pluginRecord.configAccessor.Dispose();
            }
            // Emptying the list makes a later unload a no-op.
            this.plugins.Clear();
        }

        /// <summary>
        /// Loads the assembly for a plugin
        /// </summary>
        /// <param name="plugin">The record with the plugin information</param>
        private void LoadAssembly(PluginRecord plugin)
        {
            // The plugin subkey's AssemblyFile entry gives the path passed to LoadFrom. Any
            // exception from here on marks the plugin as failed in LoadAllPlugins.
            string assemblyFileName = plugin.configAccessor.GetStringEntry(AssemblyFileEntry);
            trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated, "Loading assembly file '{0}' for plugin '{1}'", assemblyFileName, plugin.name);

            Assembly pluginAssembly = Assembly.LoadFrom(assemblyFileName);

            Boolean  pluginFound = false;

            // Iterate over the assembly types to find one that implements the IPlugin interface
            foreach (Type type in pluginAssembly.GetTypes())
            {
                // Any type assignable to ISemsPublishPlugin matches. If the assembly declares
                // them, this includes interfaces or abstract types derived from it.
                if (typeof(ISemsPublishPlugin).IsAssignableFrom(type))
                {
                    // Only the first matching type in GetTypes order is instantiated. Later
                    // matches are logged as duplicates and skipped, and the plugin still loads.
                    if (pluginFound)
                    {
                        trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                            "Secondary plugin {0} in the assembly for plugin '{1}'", type, plugin.name);
                        log.LogWarning(LogId.PluginLoaderDuplicate, plugin.name);
                    }
                    else
                    {
                        trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated, "Creating {0} instance for plugin '{1}'", type, plugin.name);
                        plugin.pluginInstance = this.factory.CreatePluginInstance(type);
                        trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated, "Plugin {0} loaded successfully", plugin.pluginInstance);
                        pluginFound = true;
                    }
                }
            }// END "Iterate over the assembly types to find one that implements the IPlugin interface"

            // An assembly with no matching type is a load failure for this plugin only.
            if (pluginFound != true)
            {
                String exceptionMessage = String.Format(CultureInfo.CurrentCulture,
                    "The plugin assembly '{0}' did not contain a class that implements the IPlugin interface.",
                    assemblyFileName);
                throw new PluginLoaderException(exceptionMessage);
            }
        }

        #endregion

        #region Nested Class - PluginRecord

        /// <summary>
        /// Record for each plugin's config
        /// </summary>
        private class PluginRecord
        {
            /// <summary>The name of the plugin</summary>
            public string                   name;

            /// <summary>The plugin's instance</summary>
            public ISemsPublishPlugin   pluginInstance;

            /// <summary>The plugin's config registry accessor</summary>
            public ISemsRegistryAccessor    configAccessor;

            /// <summary>
            /// Constructor that sets the name
            /// </summary>
            /// <param name="name">The plugin's name</param>
            public PluginRecord(String name)
            {
                // pluginInstance stays null until a matching type is created. configAccessor stays
                // null until the plugin's subkey is opened.
                this.name = name;
            }
        }

        #endregion

        #region Exposed for Unit Testing

        /// <summary>
        /// Failure count covers both load and initialization failures of the last LoadAllPlugins
        /// call.
        /// </summary>
        internal UInt32 PluginsThatFailedToLoadCount
        { get { return this.pluginsThatFailedToLoadCount; } }
        internal Int32 PluginCount
        { get { return this.plugins.Count; } }

        #endregion
    }
}
