namespace Obrotro.Euem.Sems.Library.Tracing
{
    /// <summary>
    /// Identifies which component wrote a trace line. It is passed as the first argument of every
    /// WriteLine call.
    /// </summary>
    internal enum SemsTraceComponent
    {
        Infrastructure,
        SemsController,
        ComInterface,
        MethodRedirection,
        MethodCallQueueProcessing,
        MetricCollation,
        MetricProcessing,
        MetricPublication,
        PluginManagement,
        Service,
		ProcessNotification
    }

    /// <summary>
    /// Identifies which metric a trace line concerns. Use NotMetricRelated for lines that belong to
    /// no metric.
    /// </summary>
    internal enum SemsTraceMetric
    {
        NotMetricRelated,
        IcaRoundtrip,
        NetworkPerformance,
        Autoreconnects,
        Startup,
        MetricAgnostic,
        UnresponsiveApplication
    }

    /// <summary>
    /// WriteLine tags each line with a component and a metric and sends it to every trace
    /// destination. The AOLogSupport methods take no such tags and carry a severity instead.
    /// SemsExternalTrace exposes the external tracer, which offers the same AOLogSupport methods
    /// plus TraceMsg. Each message method has a plain overload and a params overload that formats
    /// msg with args.
    /// </summary>
    internal interface ISemsTrace
    {

        /// <summary>
        /// Write a line to all trace destinations.
        /// </summary>
        /// <param name="component">Specifies which component initiate this trace event.</param>
        /// <param name="metric">Specifies to which metric this trace event pertains.</param>
        /// <param name="msg">The string message to write.</param>
        void WriteLine(SemsTraceComponent component, SemsTraceMetric metric, string msg);

        /// <summary>
        /// Write a formatted line to all trace destinations.
        /// </summary>
        /// <param name="component">Specifies which component initiate this trace event.</param>
        /// <param name="metric">Specifies to which metric this trace event pertains.</param>
        /// <param name="msg">The string message to write.</param>
        /// <param name="args">The formatting arguments.</param>
        void WriteLine(SemsTraceComponent component, SemsTraceMetric metric, string msg, params object[] args);

		/// <summary>
		/// Provides access to external tracing functionality.
		/// </summary>
		ISemsExternalTrace SemsExternalTrace { get; }

		/// <summary>
		/// Writes a fatal trace message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		void AOLogSupportFatal(string msg);

		/// <summary>
		/// Writes a fatal trace message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		/// <param name="args">The arguments to format the message with.</param>
		void AOLogSupportFatal(string msg, params object[] args);

		/// <summary>
		/// Writes an error trace message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		void AOLogSupportError(string msg);

		/// <summary>
		/// Writes an error trace message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		/// <param name="args">The arguments to format the message with.</param>
		void AOLogSupportError(string msg, params object[] args);

		/// <summary>
		/// Writes a warning message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		void AOLogSupportWarning(string msg);

		/// <summary>
		/// Writes a warning message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		/// <param name="args">The arguments to format the message with.</param>
		void AOLogSupportWarning(string msg, params object[] args);

		/// <summary>
		/// Writes an info message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		void AOLogSupportInfo(string msg);

		/// <summary>
		/// Writes an info message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		/// <param name="args">The arguments to format the message with.</param>
		void AOLogSupportInfo(string msg, params object[] args);
	}
}
