using System;
using System.Collections.Generic;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    /// <summary>
    /// Reports a change in a window's responsiveness. The window cookie identifies the window
    /// across its blocked and unblocked events.
    /// </summary>
    internal class SemsUnresponsiveApplicationEventArgs : SemsMetricsPublishingEventArgs
    {
        /// <summary>
        /// Public, unlike the other keys, so code outside this class can read the cookie parameter
        /// by name.
        /// </summary>
        public const string windowCookieParamName = "windowCookie";

        private const string unresponsiveStateParamName = "unresponsiveState";

        private const string windowTitleParamName = "windowTitle";

        private const string processPathsParamName = "processPaths";

        /// <summary>
        /// The values are explicit, so reordering the members doesn't change them.
        /// </summary>
        internal enum UnresponsiveState
        {
            // The specified window has been unblocked
            Unblocked = 0,

            // The specified window has just become blocked
            InitialBlock = 1,

            // The specified window is continuing to not respond
            ContinueBlocked = 2,
        }

        /// <summary>
        /// Instantiate an unresponsive application event
        /// </summary>
        protected internal SemsUnresponsiveApplicationEventArgs(
                                    DateTime timestamp, 
                                    uint sessionId, 
                                    string semsSessionId,
                                    int windowCookie,
                                    UnresponsiveState unresponsiveState,
                                    string windowTitle,
                                    IList<string> processPaths) :
                base(timestamp, sessionId, semsSessionId)
        {
            AddParameter(windowCookieParamName, windowCookie);
            // Stored as the enum itself, so the cast in State unboxes correctly.
            AddParameter(unresponsiveStateParamName, unresponsiveState);
            AddParameter(windowTitleParamName, windowTitle);
            AddParameter(processPathsParamName, processPaths);
        }

        /// <summary>
        /// Gets the window cookie of the blocked window.
        /// </summary>
        public int WindowCookie
        {
            get
            {
                return (int)(GetParameter(windowCookieParamName));
            }
        }

        /// <summary>
        /// Gets the unresponsive state of the blocked window.
        /// </summary>
        public UnresponsiveState State
        {
            get
            {
                // The unbox works only because the constructor stored an UnresponsiveState, not an
                // int.
                return (UnresponsiveState)(GetParameter(unresponsiveStateParamName));
            }
        }

        /// <summary>
        /// Gets the window title of the blocked window.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                return (string)(GetParameter(windowTitleParamName));
            }
        }

        /// <summary>
        /// Gets the path of the binary for the blocked window.
        /// </summary>
        public IList<string> ProcessPaths
        {
            get
            {
                return (IList<string>)(GetParameter(processPathsParamName));
            }
        }
    }
}
