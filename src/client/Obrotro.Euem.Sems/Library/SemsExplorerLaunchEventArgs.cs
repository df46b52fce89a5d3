using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Class contains the newly launched explorer process id and session id.
    /// </summary>
    internal class SemsExplorerLaunchEventArgs : EventArgs
    {
        private uint sessionId;
        private uint explorerProcessId;

        /// <summary>
        /// Construcuto to the SemsExplorerLaunch instance.
        /// </summary>
        /// <param name="sessionId">The session id of new explorer instance</param>
        /// <param name="processId">the process ID of the new explorer instance</param>
        internal SemsExplorerLaunchEventArgs(uint sessionId, uint processId)
        {
            // Both ids are stored as given without validation, and they cannot change after
            // construction because no member assigns them. The processId parameter is exposed as
            // ExplorerProcessId.
            this.sessionId = sessionId;
            this.explorerProcessId = processId;
        }

        /// <summary>
        /// Holds value of explorer process Id
        /// </summary>
        public uint ExplorerProcessId
        {
            get { return this.explorerProcessId; }
        }

        /// <summary>
        /// Holds value of Session Id
        /// </summary>
        public uint SessionId
        {
            get { return this.sessionId; }
        }
    }
}
