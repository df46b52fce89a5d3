using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Per-session connection figures plus Invalidate and Refresh. Latency is signed, unlike every
    /// other figure, so it can hold negative values.
    /// </summary>
    internal interface ISmcSession : IDisposable
	{
		/// <summary>
		/// Latency.
		/// </summary>
		int Latency { get; }

		/// <summary>
		/// Throughput Sent.
		/// </summary>
		uint ThroughputSent { get; }

		/// <summary>
		/// Throughput Received.
		/// </summary>
		uint ThroughputReceived { get; }

		/// <summary>
		/// Output Bandwidth.
		/// </summary>
		uint OutputBandwidth { get; }

		/// <summary>
		/// Input Bandwidth.
		/// </summary>
		uint InputBandwidth { get; }

		/// <summary>
		/// ConnectTime.
		/// </summary>
		uint ConnectTime { get; }

		/// <summary>
		/// Invalidates the session.
		/// </summary>
		void Invalidate();

		/// <summary>
		/// Refreshes the session.
		/// </summary>
		void Refresh();
	}
}
