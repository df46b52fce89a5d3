using System;
using Obrotro.Euem.Sems.ComLibrary;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    /// <summary>
    /// This event occurs when a session reports its reconnections.
    /// </summary>
    [Serializable]
    internal class SemsAutoreconnectEventArgs : SemsMetricsPublishingEventArgs
    {
        /// <summary>
        /// Property name for ReconnectCount.
        /// </summary>
        public const string reconnectCountParamName = "reconnectCount";

        /// <summary>
        /// Property name for ReconnectType.
        /// </summary>
        public const string reconnectTypeParamName = "reconnectType";

        /// <summary>
        /// Instantiate an auto-reconnect event.
        /// </summary>
        protected internal SemsAutoreconnectEventArgs(DateTime timestamp, uint sessionId, string semsSessionId,
            int reconnectCount, EUEMVDReconnectType reconnectType)
            : base(timestamp, sessionId, semsSessionId)
        {
            AddParameter(reconnectCountParamName, reconnectCount);
            AddParameter(reconnectTypeParamName, reconnectType);
        }

        /// <summary>
        /// Gets the number of reconnections.
        /// </summary>
        public int ReconnectCount
        {
            get { return (int)GetParameter(reconnectCountParamName); }
        }

        /// <summary>
        /// Gets the kind of reconnection.
        /// </summary>
        public EUEMVDReconnectType ReconnectType
        {
            get { return (EUEMVDReconnectType)GetParameter(reconnectTypeParamName); }
        }
    }
}
