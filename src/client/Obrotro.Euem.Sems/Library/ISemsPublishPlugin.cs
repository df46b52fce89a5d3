using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Plugins receive their publisher and configuration through Initialize and are disposable.
    /// </summary>
    interface ISemsPublishPlugin: IDisposable
    {
        /// <summary>
        /// Initialize the plugin.
        /// </summary>
        /// <param name="publisher">Event publisher instance.</param>
        /// <param name="config">The configuration accessor.</param>
        void Initialize(ISemsMetricsPublisher publisher, ISemsRegistryAccessor config);
    }
}
