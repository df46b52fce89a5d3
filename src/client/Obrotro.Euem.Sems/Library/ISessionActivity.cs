using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Session lifecycle events: client disconnection, session disconnection, termination and
    /// reconnection. Subscribers attach here, and the events are raised through
    /// ISessionActivityActivation.
    /// </summary>
    interface ISessionActivity
    {
        /// <summary>
        /// A session has had it's client disconnected.
        /// </summary>
        event EventHandler<SemsClientDisconnectionNotificationEventArgs> ClientDisconnectionEventHandler;

        /// <summary>
        /// A session has been disconnected.
        /// </summary>
        event EventHandler<SemsSessionDisconnectionNotificationEventArgs> SessionDisconnectionEventHandler;

        /// <summary>
        /// A session has been terminated.
        /// </summary>
        event EventHandler<SemsSessionTerminationNotificationEventArgs> SessionTerminationEventHandler;

        /// <summary>
        /// A session has been reconnected.
        /// </summary>
        event EventHandler<SemsSessionReconnectionNotificationEventArgs> SessionReconnectionEventHandler;
    }

    /// <summary>
    /// Adds one trigger method per event so the owner can raise them. Each takes a sender, and only
    /// client disconnection also carries a winstation name.
    /// </summary>
    interface ISessionActivityActivation: ISessionActivity
    {
        /// <summary>
        /// Activates the client disconnection event.
        /// </summary>
        void ClientDisconnected(object sender, string winstationName);

        /// <summary>
        /// Activates the session disconnection event.
        /// </summary>
        void SessionDisconnected(object sender);

        /// <summary>
        /// Activates the session termination event.
        /// </summary>
        void SessionTerminated(object sender);

        /// <summary>
        /// Activates the session reconnection event.
        /// </summary>
        void SessionReconnected(object sender);
    }
}
