namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>
    /// Implemented by the session's monitoring component to receive the monitoring settings.
    /// </summary>
    public interface ISemsPerformanceCallback
    {
        /// <summary>
        /// Sets the ICA roundtrip period in seconds; 0 disables the measurement.
        /// </summary>
        void SetIcaRoundtripPeriod(uint period);

        /// <summary>
        /// Sets the unresponsive application check period in seconds; 0 disables the check.
        /// </summary>
        void SetUnresponsiveApplicationCheckPeriod(uint period);

        /// <summary>
        /// Sets whether the roundtrip is measured while the user is idle.
        /// </summary>
        void SetIcaRoundtripMeasureWhenIdle(bool measureWhenIdle);
    }
}
