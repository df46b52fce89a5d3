using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Event to notify new child process arrival
    /// </summary>
    internal class SemsNewChildProcessEventArgs : EventArgs
    {
        private uint cookie;
        private uint childProcessId;

        /// <summary>
        /// Constructor of SemsNewChildProcessEventArgs
        /// </summary>
        /// <param name="cookie">new cookie id</param>
        /// <param name="childId">child process id</param>
        internal SemsNewChildProcessEventArgs(uint cookie, uint childId)
        {
            // The cookie and child id are stored unchecked, so zero is accepted. They are fixed
            // once constructed, since only the constructor assigns them.
            this.cookie = cookie;
            this.childProcessId = childId;
        }

        /// <summary>
        /// Return the child process ID
        /// </summary>
        public uint ChildProcessId
        {
            get { return this.childProcessId; }
        }

        /// <summary>
        /// Returns the cookie
        /// </summary>
        public uint Cookie
        {
            get { return this.cookie; }
        }
    }
}
