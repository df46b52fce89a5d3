using System;
using System.Security;
using System.Runtime.Serialization;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Exception to indicate failure of the requested operation on one of the SEMS
    /// triggers. This is an ordinary exception, deliberately not SemsException-derived.
    /// </summary>
    [Serializable]
    internal class NamedEventStateChangeFailedException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the NamedEventStateChangeFailedException class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public NamedEventStateChangeFailedException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the NamedEventStateChangeFailedException class.
        /// </summary>
        /// <param name="info">The serialization info.</param>
        /// <param name="context">The serialization context.</param>
        protected NamedEventStateChangeFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Initializes a new instance of the NamedEventStateChangeFailedException class.
        /// </summary>
        public NamedEventStateChangeFailedException() : base() { }

        /// <summary>
        /// Initializes a new instance of the NamedEventStateChangeFailedException class
        /// with specified message and encapsuled exception.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="exception">Exception encapsuled in this exception.</param>
        public NamedEventStateChangeFailedException(string message, Exception exception) : base (message, exception) { }
    }
}
