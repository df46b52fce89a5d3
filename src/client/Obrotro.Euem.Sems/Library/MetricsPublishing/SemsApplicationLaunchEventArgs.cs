using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    /// <summary>
    /// This event occurs when a process of an application launch has become input idle.
    /// </summary>
    [Serializable]
    internal class SemsApplicationLaunchEventArgs : SemsMetricsPublishingEventArgs
    {
        /// <summary>
        /// Property name for Cookie.
        /// </summary>
        public const string cookieParamName = "cookie";

        /// <summary>
        /// Property name for ProcessId.
        /// </summary>
        public const string processIdParamName = "processId";

        /// <summary>
        /// Property name for ApplicationName.
        /// </summary>
        public const string applicationNameParamName = "applicationName";

        /// <summary>
        /// Property name for ProcessPath.
        /// </summary>
        public const string processPathParamName = "processPath";

        /// <summary>
        /// Property name for RequestTime.
        /// </summary>
        public const string requestTimeParamName = "requestTime";

        /// <summary>
        /// Property name for ApplicationStartTime.
        /// </summary>
        public const string applicationStartTimeParamName = "applicationStartTime";

        /// <summary>
        /// Property name for InputIdleTime.
        /// </summary>
        public const string inputIdleTimeParamName = "inputIdleTime";

        /// <summary>
        /// Instantiate an application launch event.
        /// </summary>
        protected internal SemsApplicationLaunchEventArgs(DateTime timestamp, uint sessionId, string semsSessionId,
            uint cookie, uint processId, string applicationName, string processPath,
            DateTime? requestTime, DateTime? applicationStartTime, DateTime inputIdleTime)
            : base(timestamp, sessionId, semsSessionId)
        {
            AddParameter(cookieParamName, cookie);
            AddParameter(processIdParamName, processId);
            AddParameter(applicationNameParamName, applicationName);
            AddParameter(processPathParamName, processPath);
            AddParameter(requestTimeParamName, requestTime);
            AddParameter(applicationStartTimeParamName, applicationStartTime);
            AddParameter(inputIdleTimeParamName, inputIdleTime);
        }

        /// <summary>
        /// Gets the cookie of the launch.
        /// </summary>
        public uint Cookie
        {
            get { return (uint)GetParameter(cookieParamName); }
        }

        /// <summary>
        /// Gets the id of the process that has become input idle.
        /// </summary>
        public uint ProcessId
        {
            get { return (uint)GetParameter(processIdParamName); }
        }

        /// <summary>
        /// Gets the name of the launched application.
        /// </summary>
        public string ApplicationName
        {
            get { return (string)GetParameter(applicationNameParamName); }
        }

        /// <summary>
        /// Gets the path of the process that has become input idle.
        /// </summary>
        public string ProcessPath
        {
            get { return (string)GetParameter(processPathParamName); }
        }

        /// <summary>
        /// Gets the time the launch was requested; null if it is not known.
        /// </summary>
        public DateTime? RequestTime
        {
            get { return (DateTime?)GetParameter(requestTimeParamName); }
        }

        /// <summary>
        /// Gets the time the application's root process started; null for its child processes.
        /// </summary>
        public DateTime? ApplicationStartTime
        {
            get { return (DateTime?)GetParameter(applicationStartTimeParamName); }
        }

        /// <summary>
        /// Gets the time the process became input idle.
        /// </summary>
        public DateTime InputIdleTime
        {
            get { return (DateTime)GetParameter(inputIdleTimeParamName); }
        }
    }
}
