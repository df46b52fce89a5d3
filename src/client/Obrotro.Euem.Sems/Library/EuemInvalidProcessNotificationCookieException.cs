using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Exception type that the EUEM process cookie manager throws when some entity
    /// passes it an already stale cookie.
    /// </summary>
    [Serializable]
    internal class EuemInvalidProcessNotificationCookieException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the EuemInvalidProcessNotificationCookieException class
        /// with a specified error message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public EuemInvalidProcessNotificationCookieException(string message) : base(message) { }
    }
}
