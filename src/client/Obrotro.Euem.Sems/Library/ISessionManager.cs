using Obrotro.Euem.Sems.ComLibrary;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Interface to the session manager COM object.
    /// </summary>
    interface ISessionManager: ISemsService
    {
        /// <summary>
        /// Disconnect a session - relevant session activity interface events will be triggered on success.
        /// </summary>
        /// <param name="sessionId">Windows session id of session to disconnect.</param>
        void DisconnectSession(uint sessionId);

        /// <summary>
        /// Terminate a session - relevant session activity interface events will be triggered on success.
        /// </summary>
        /// <param name="sessionId">Windows session id of session to terminate.</param>
        void TerminateSession(uint sessionId);

		/// <summary>
		/// Get the win station name for the provided session id.
		/// </summary>
		/// <param name="sessionId">The session id to get the winstation name for.</param>
		/// <returns>The winstation name for the provided session id.</returns>
        string GetWinstationNameForSession(uint sessionId);
    }
}
