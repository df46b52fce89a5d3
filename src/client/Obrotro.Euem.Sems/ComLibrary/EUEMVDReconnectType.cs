namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>
    /// The kinds of reconnection that the ICA stack reports.
    /// </summary>
    public enum EUEMVDReconnectType
    {
        /// <summary>
        /// The client reconnected automatically to its session.
        /// </summary>
        eRTClientAutoReconnect,

        /// <summary>
        /// The session was reconnected.
        /// </summary>
        eRTSessionReconnect
    }
}
