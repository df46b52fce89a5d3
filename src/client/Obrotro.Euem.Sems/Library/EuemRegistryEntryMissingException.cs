using System;
using System.Globalization;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Exception type thrown by the EUEM (Windows) registry monitor in the
    /// event that it does not find a registry entry that it requested.
    /// </summary>
    [Serializable]
    internal class EuemRegistryEntryMissingException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the EuemRegistryEntryMissingException class
        /// with a specified error name and message.
        /// </summary>
        /// <param name="entryName">The name of the missing entry.</param>
        public EuemRegistryEntryMissingException(string entryName)
            : base(String.Format(CultureInfo.InvariantCulture, "Missing registry entry {0}.", entryName))
        {
            // The name is kept apart from the message so handlers need not parse it. The message
            // uses the invariant culture, so its text does not vary with the thread's culture.
            this.EntryName = entryName;
        }

        /// <summary>
        /// Retrieves the name of the registry entry that was not found.
        /// </summary>
        public readonly string EntryName;
    }
}
