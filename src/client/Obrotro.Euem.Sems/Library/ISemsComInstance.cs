namespace Obrotro.Euem.Sems.Library {
    /// <summary>
    /// Lifecycle of a SEMS COM instance: Initialize starts it, Terminate follows disposal.
    /// </summary>
    internal interface ISemsComInstance
    {
        /// <summary>
        /// Called when the SEMS COM instance should start running.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Called when the SEMS COM instance has been disposed.
        /// </summary>
        void Terminate();
    }
}
