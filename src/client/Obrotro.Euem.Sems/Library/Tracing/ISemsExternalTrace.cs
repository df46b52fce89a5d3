namespace Obrotro.Euem.Sems.Library.Tracing
{
	/// <summary>
	/// Wraps access to external tracing libraries.
	/// </summary>
	internal interface ISemsExternalTrace
	{
		/// <summary>
		/// Writes a verbose message to external log.
		/// </summary>
		/// <param name="msg">The trace message.</param>
		void TraceMsg(string msg);

		/// <summary>
		/// Writes a verbose message to external log.
		/// </summary>
		/// <param name="msg">The trace message.</param>
		/// <param name="args">Any operands to format the trace message with.</param>
		void TraceMsg(string msg, params object[] args);

		/// <summary>
		/// Writes a fatal trace message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		void AOLogSupportFatal(string msg);

		/// <summary>
		/// Writes an error trace message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		void AOLogSupportError(string msg);

		/// <summary>
		/// Writes a warning message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		void AOLogSupportWarning(string msg);

		/// <summary>
		/// Writes an info message to AO log.
		/// </summary>
		/// <param name="msg">The trace message to log.</param>
		void AOLogSupportInfo(string msg);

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
		/// <param name="args">The arguments to format the message with.</param>
		void AOLogSupportError(string msg, params object[] args);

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
		/// <param name="args">The arguments to format the message with.</param>
		void AOLogSupportInfo(string msg, params object[] args);
	}
}
