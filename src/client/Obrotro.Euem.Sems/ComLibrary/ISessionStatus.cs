namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>
    /// Receives the status changes of a session.
    /// </summary>
    public interface ISessionStatus
    {
        /// <summary>
        /// The client of the session has disconnected.
        /// </summary>
        void ClientDisconnected(int sessionId, string winstationName);

        /// <summary>
        /// The session has disconnected.
        /// </summary>
        void SessionDisconnected(int sessionId);

        /// <summary>
        /// The session has terminated.
        /// </summary>
        void SessionTerminated(int sessionId);

        /// <summary>
        /// The process runs in the session.
        /// </summary>
        void SetProcessSession(int sessionId, uint processId);
    }
}
