namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>
    /// Receives the client startup times of a session.
    /// </summary>
    public interface IClientStartupMetrics
    {
        /// <summary>
        /// Records the client startup times of a launch.
        /// </summary>
        /// <param name="valuePairs">(client startup metric index, duration) pairs.</param>
        void RecordClientStartupTimes(int sessionId, int launchType, string launchTypeName, bool isSharedSession, string applicationName, int[] valuePairs);
    }
}
