using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Tick counts arrive as 32-bit unsigned values, so the conversion must cope with the count
    /// wrapping.
    /// </summary>
    interface ITimestampSource
    {
        /// <summary>
        /// Get current timestamp.
        /// </summary>
        DateTime Timestamp { get; }

        /// <summary>
        /// Convert operating system tick count to timestamp.
        /// </summary>
        /// <param name="tickCount">The operating system tick count.</param>
        /// <returns>The resulting timestamp.</returns>
        DateTime TimestampFor(uint tickCount);
    }
}
