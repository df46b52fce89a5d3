namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>
    /// Implemented by the session's monitoring component to follow the processes of application launches.
    /// </summary>
    public interface ISemsServerStartupCallback
    {
        /// <summary>
        /// Sets the time limit of an application launch in seconds; 0 disables it.
        /// </summary>
        void SetApplicationLaunchTimeLimit(uint limit);

        /// <summary>
        /// A process of the launch identified by the cookie has started.
        /// </summary>
        void ProcessStarted(uint cookie, uint processId);
    }
}
