namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>
    /// Receives the ICA roundtrip, auto-reconnect and unresponsive application measurements of a session.
    /// </summary>
    public interface IPerformanceMetrics
    {
        /// <summary>
        /// A roundtrip measurement with the given sequence number has started.
        /// </summary>
        void NotifyIcaRoundtripMeasurement(int sessionIdParam, int sequenceId);

        /// <summary>
        /// The result of the roundtrip measurement with the given sequence number.
        /// </summary>
        /// <param name="elementValues">null, else (frame duration index, value) pairs.</param>
        void RecordIcaRoundtripResult(int sessionIdParam, int roundtripTimeInMs, int sequenceId, int[] elementValues);

        /// <summary>
        /// The session has reconnected.
        /// </summary>
        void RecordAutoreconnects(int sessionIdParam, int reconnectCount, EUEMVDReconnectType reconnectType);

        /// <summary>
        /// A window of the session has changed its responsiveness.
        /// </summary>
        void RecordUnresponsiveApplication(int sessionIdParam, int cookie, string windowTitle, uint processId, int unresponsiveState);

        /// <summary>
        /// Forgets the callback that the object was created with.
        /// </summary>
        void UnregisterSessionCallback();
    }
}
