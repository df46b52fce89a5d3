using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Class that containes winstation name
    /// </summary>
    internal class SemsClientDisconnectionNotificationEventArgs : EventArgs
    {
        private string winstationName;

        /// <summary>
        /// Constructor to Containes winstation name(ICA Session)
        /// </summary>
        /// <param name="winstationName"> winstation name(ICA Session)</param>
        internal SemsClientDisconnectionNotificationEventArgs(string winstationName)
        {
            // A winstation name is required. An empty string is still accepted, but null is
            // rejected here so WinstationName never returns null.
            if (winstationName == null)
            {
                throw new ArgumentNullException("winstationName");
            }

            this.winstationName = winstationName;
        }

        /// <summary>
        /// Getter method for winstationName variable
        /// </summary>
        internal string WinstationName
        {
            get
            {
                return this.winstationName;
            }
        }
    }
}
