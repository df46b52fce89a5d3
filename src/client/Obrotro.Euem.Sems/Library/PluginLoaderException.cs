using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Exception thrown by a plugin loader on failure
    /// </summary>
    internal class PluginLoaderException : ApplicationException
    {

        /// <summary>
        /// Constructor with error message 
        /// </summary>
        /// <param name="msg">Reason for exception</param>
        public PluginLoaderException(String msg)
            : base(msg)
        { 
        }
    }
}
