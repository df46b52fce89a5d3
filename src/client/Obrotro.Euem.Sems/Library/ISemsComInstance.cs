namespace Obrotro.Euem.Sems.Library {
    internal interface ISemsComInstance
    {
        /// <summary orig="true">
        /// Called when the SEMS COM instance should start running.
        /// </summary>
        void Initialize();

        /// <summary orig="true">
        /// Called when the SEMS COM instance has been disposed.
        /// </summary>
        void Terminate();
    }
}
