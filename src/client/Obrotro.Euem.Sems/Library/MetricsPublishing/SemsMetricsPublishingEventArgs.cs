using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    /// <summary>
    /// The base of every metric event SEMS publishes: the session it is for, when it happened and its named parameters.
    /// </summary>
    [Serializable]
    internal class SemsMetricsPublishingEventArgs : EventArgs
    {
        private readonly uint sessionId;

        private readonly string semsSessionId;

        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        private DateTime timestamp;

        /// <summary>
        /// Initializes a new instance of the SemsMetricsPublishingEventArgs class.
        /// </summary>
        /// <param name="timestamp">The timestamp at which the metrics became available.</param>
        /// <param name="sessionId">The ICA session ID.</param>
        /// <param name="semsSessionId">The SEMS session ID.</param>
        protected internal SemsMetricsPublishingEventArgs(DateTime timestamp, uint sessionId, string semsSessionId)
            : this(sessionId, semsSessionId)
        {
            this.timestamp = timestamp;
        }

        /// <summary>
        /// Initializes a new instance of the SemsMetricsPublishingEventArgs class whose timestamp is set when it is published.
        /// </summary>
        /// <param name="sessionId">The ICA session ID.</param>
        /// <param name="semsSessionId">The SEMS session ID.</param>
        protected internal SemsMetricsPublishingEventArgs(uint sessionId, string semsSessionId)
        {
            this.sessionId = sessionId;
            this.semsSessionId = semsSessionId;
        }

        /// <summary>
        /// Gets the timestamp at which the metrics became available.
        /// </summary>
        public DateTime Timestamp
        {
            get { return this.timestamp; }
            internal set { this.timestamp = value; }
        }

        /// <summary>
        /// Gets the ICA session ID.
        /// </summary>
        public uint SessionId
        {
            get { return this.sessionId; }
        }

        /// <summary>
        /// Gets the SEMS session ID.
        /// </summary>
        public string SemsSessionId
        {
            get { return this.semsSessionId; }
        }

        /// <summary>
        /// Sets a parameter, replacing any earlier value of the same name.
        /// </summary>
        /// <param name="name">The parameter name.</param>
        /// <param name="value">The parameter value.</param>
        protected void AddParameter(string name, object value)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            this.parameters[name] = value;
        }

        /// <summary>
        /// Gets a parameter's value; null if it is not present.
        /// </summary>
        /// <param name="name">The parameter name.</param>
        protected object GetParameter(string name)
        {
            object value;
            this.parameters.TryGetValue(name, out value);
            return value;
        }

        /// <summary>
        /// Tells whether a parameter is present with a value of the given type.
        /// </summary>
        /// <param name="name">The parameter name.</param>
        /// <param name="type">The type the value must have.</param>
        protected bool ContainsParameter(string name, Type type)
        {
            return type.IsInstanceOfType(this.GetParameter(name));
        }

        /// <summary>
        /// Names the event, its session and its parameters.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0}: session {1} ({2}) at {3:o}",
                this.GetType().Name, this.sessionId, this.semsSessionId, this.timestamp);
            foreach (KeyValuePair<string, object> parameter in this.parameters)
            {
                IList<string> items = parameter.Value as IList<string>;
                sb.AppendFormat(CultureInfo.InvariantCulture, ", {0}={1}", parameter.Key,
                    items != null ? string.Join("; ", items) : parameter.Value);
            }
            return sb.ToString();
        }
    }
}
