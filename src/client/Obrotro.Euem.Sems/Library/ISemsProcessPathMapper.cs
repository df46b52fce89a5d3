namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Translates device paths into external paths and exposes the interface through which the
    /// operating system delivers path mapping notifications.
    /// </summary>
    interface ISemsProcessPathMapper
    {
        /// <summary>
        /// Initialize the object.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Provide a device path, find the external path it should be mapped to.
        /// </summary>
        /// <param name="devicePath">The device path to map.</param>
        /// <returns>The mapped path.</returns>
        string MapPath(string devicePath);

        /// <summary>
        /// Gets the external path mapping interface that can be used to receive mapping 
        /// notifications from the operating system.
        /// </summary>
        IExternalPathMapping SemsExternalPathMapping { get; }
    }
}
