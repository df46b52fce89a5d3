using System;
using Obrotro.Euem.Sems.ComLibrary;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// This class is designed to act as ISessionActivity and ISessionActivityActivation, passed to actors wishing
    /// to observe or report session activity events.
    /// </summary>
    internal class SessionActivity : ISessionActivityActivation, ISessionActivity
    {
        /// <summary>
        /// Notify the activity module that SEMS has received a client disconnection event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="winstationName">The name of the session that has become disconnected</param>
        public void ClientDisconnected(Object sender, String winstationName)
        {
            // With no subscribers the event field is null, so invoking it directly would throw
            // NullReferenceException. The check makes the notification do nothing instead.
            if (ClientDisconnectionEventHandler != null)
            {
                // Handlers run synchronously on the caller's thread, in the order they subscribed.
                // An exception from one handler propagates to the caller and skips the handlers
                // after it. A new args object is built per call, so only the handlers of a single
                // notification share one instance.
                ClientDisconnectionEventHandler(sender, new SemsClientDisconnectionNotificationEventArgs(winstationName));
            }
        }

        /// <summary>
        /// Notify the activity module that SEMS has received an 'end of session' event.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        public void SessionDisconnected(Object sender)
        {
            if (SessionDisconnectionEventHandler != null)
            {
                // These args carry no data, so handlers can tell sessions apart only through
                // sender.
                SessionDisconnectionEventHandler(sender, new SemsSessionDisconnectionNotificationEventArgs());
            }
        }

        /// <summary>
        /// Notify the activity module that a session is being terminated
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        public void SessionTerminated(Object sender)
        {
            if (SessionTerminationEventHandler != null)
            {
                // As above, nothing happens when no handler is registered.
                SessionTerminationEventHandler(sender, new SemsSessionTerminationNotificationEventArgs());
            }
        }

        /// <summary>
        /// Notify the activity module that a heavyweight reconnection is happening.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        public void SessionReconnected(Object sender)
        {
            if (SessionReconnectionEventHandler != null)
            {
                SessionReconnectionEventHandler(sender, new SemsSessionReconnectionNotificationEventArgs());
            }
        }

        /// <summary>
        /// Register a handler for SEMS client disconnection events.
        /// </summary>
        public event EventHandler<SemsClientDisconnectionNotificationEventArgs> ClientDisconnectionEventHandler;

        /// <summary>
        /// Register a handler for SEMS session disconnection events.
        /// </summary>
        public event EventHandler<SemsSessionDisconnectionNotificationEventArgs> SessionDisconnectionEventHandler;

        /// <summary>
        /// Register a handler for SEMS session termination events.
        /// </summary>
        public event EventHandler<SemsSessionTerminationNotificationEventArgs> SessionTerminationEventHandler;

        /// <summary>
        /// Register a handler for SEMS session reconnection events.
        /// </summary>
        public event EventHandler<SemsSessionReconnectionNotificationEventArgs> SessionReconnectionEventHandler;

    }
}
