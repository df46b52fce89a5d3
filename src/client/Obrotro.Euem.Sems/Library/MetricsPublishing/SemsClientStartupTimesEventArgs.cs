using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    /// <summary>
    /// This event occurs when the client reports the startup times of a launch.
    /// </summary>
    [Serializable]
    internal class SemsClientStartupTimesEventArgs : SemsMetricsPublishingEventArgs
    {
        /// <summary>
        /// Property name for LaunchTypeName.
        /// </summary>
        public const string launchTypeNameParamName = "launchTypeName";

        /// <summary>
        /// Property name for IsSharedSession.
        /// </summary>
        public const string isSharedSessionParamName = "isSharedSession";

        /// <summary>
        /// Property name for ApplicationName.
        /// </summary>
        public const string applicationNameParamName = "applicationName";

        /// <summary>
        /// The client startup metric names, in the order of their indexes.
        /// </summary>
        public static readonly string[] MetricNames = new string[] {
            "SCD", "SCCD", "AECD", "CFDCD", "IFDCD", "LPWD", "NRCD", "NRWD", "RECD", "REWD", "SLCD", "TRCD", "TRWD" };

        /// <summary>
        /// Instantiate a client startup times event.
        /// </summary>
        /// <param name="values">Even-length array of (metric index)(duration) pairs.</param>
        protected internal SemsClientStartupTimesEventArgs(DateTime timestamp, uint sessionId, string semsSessionId,
            string launchTypeName, bool isSharedSession, string applicationName, int[] values)
            : base(timestamp, sessionId, semsSessionId)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            if ((values.Length & 0x1) == 0x1)
            {
                throw new ArgumentOutOfRangeException("values");
            }

            AddParameter(launchTypeNameParamName, launchTypeName);
            AddParameter(isSharedSessionParamName, isSharedSession);
            AddParameter(applicationNameParamName, applicationName);

            for (int i = 0; i < values.Length; i += 2)
            {
                if ((values[i] < 0) || (values[i] >= MetricNames.Length))
                {
                    throw new ArgumentOutOfRangeException("values");
                }
                AddParameter(MetricNames[values[i]], values[i + 1]);
            }
        }

        /// <summary>
        /// Gets the name of the launch type.
        /// </summary>
        public string LaunchTypeName
        {
            get { return (string)GetParameter(launchTypeNameParamName); }
        }

        /// <summary>
        /// Gets whether the application was launched in a shared session.
        /// </summary>
        public bool IsSharedSession
        {
            get { return (bool)GetParameter(isSharedSessionParamName); }
        }

        /// <summary>
        /// Gets the name of the launched application.
        /// </summary>
        public string ApplicationName
        {
            get { return (string)GetParameter(applicationNameParamName); }
        }

        /// <summary>
        /// Gets the duration of the named client startup metric; null if it was not reported.
        /// </summary>
        /// <param name="metricName">One of <see cref="MetricNames"/>.</param>
        public int? GetDuration(string metricName)
        {
            if (ContainsParameter(metricName, typeof(int)))
            {
                return (int)GetParameter(metricName);
            }
            return null;
        }
    }
}
