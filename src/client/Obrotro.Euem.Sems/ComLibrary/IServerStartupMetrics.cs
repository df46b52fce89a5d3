namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>
    /// Receives the server startup metrics and the application launches of a session.
    /// </summary>
    public interface IServerStartupMetrics
    {
        /// <summary>
        /// Records one server startup metric.
        /// </summary>
        void RecordStartupMetric(int metricId, uint metricValue);

        /// <summary>
        /// Records the start of an application's root process.
        /// </summary>
        void RecordApplicationLaunchStart(uint processId, string appName, uint creationStartTimeInMs);

        /// <summary>
        /// Registers the callback that is told of the processes of a launch.
        /// </summary>
        void RegisterStartupCallback(ISemsServerStartupCallback callbackToRegister);

        /// <summary>
        /// Deregisters the callback registered before.
        /// </summary>
        void DeregisterStartupCallback(ISemsServerStartupCallback callbackToDeregister);

        /// <summary>
        /// Records that a process of a launch has become input idle.
        /// </summary>
        void RecordProcessInputIdle(uint cookie, uint processId, uint inputIdleTime);
    }
}
