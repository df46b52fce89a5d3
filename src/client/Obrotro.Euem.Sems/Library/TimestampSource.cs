using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Takes timestamps from the system clock.
    /// </summary>
    internal class TimestampSource : ITimestampSource
    {
        public DateTime Timestamp
        {
            get { return DateTime.Now; }
        }

        public DateTime TimestampFor(uint tickCount)
        {
            // unsigned, so that the distance survives the wrap of the tick count
            uint elapsedMs = unchecked((uint)Environment.TickCount - tickCount);
            return DateTime.Now.AddMilliseconds(-(double)elapsedMs);
        }
    }
}
