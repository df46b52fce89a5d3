using Obrotro.Euem.Sems.ComLibrary;

namespace Obrotro.Euem.Sems.Library
{
	/// <summary>
	/// <para>
	/// Server startup metric receiver. Stores the server startup information - notifies callback if new server startup generated.
	/// </para>
	/// 
	/// <para>Designed to be accessed in 'same-thread' mode.</para>
	/// </summary>
	interface IServerStartupReceiver : IServerStartupMetrics
	{
		/// <summary>
		/// The server startup callback which should be notified when a new object arrives.
		/// </summary>
		ISemsServerStartupCallback Callback { get; }

		/// <summary>
		/// The session id this server startup object represents.
		/// </summary>
		uint SessionId { get; }

        /// <summary>
        /// The length of the LaunchRequestTime queue.
        /// There is no bound to how many launch request times the implementer 
        /// will add this queue, this property allows the callback implementation 
        /// to decide if it should perform a Get on the server site to receive 
        /// the next (oldest) item in the queue.
        /// </summary>
        int LaunchRequestTimeQueueLength { get; }

		/// <summary>
		/// Receive a copy of a server startup object - retaining all but the session id.
		/// </summary>
		/// <param name="copyFrom">The server startup object to copy from.</param>
		/// <param name="sessionId">The new session id to assign.</param>
		void CopyData(IServerStartupReceiver copyFrom, uint sessionId);
	}
}
