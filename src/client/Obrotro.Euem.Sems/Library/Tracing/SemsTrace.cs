/*
 * Passes trace and log messages to the ISemsExternalTrace given at construction. WriteLine builds
 * one line of the form "SEMS component metric: message" using invariant-culture formatting. Its
 * params overload formats the message first and then defers to the plain overload. The
 * AOLogSupport methods forward each message and its arguments unchanged, one method per severity.
 */
using System;
using System.Globalization;

namespace Obrotro.Euem.Sems.Library.Tracing
{
    /// <summary>
    /// Writes SEMS trace lines, tagged with their component and metric, to the external trace library.
    /// </summary>
    internal class SemsTrace : ISemsTrace
    {
        /// <summary>
        /// Set once by the constructor and never null afterwards; every method writes through it,
        /// and SemsExternalTrace hands it out.
        /// </summary>
        private readonly ISemsExternalTrace externalTrace;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="externalTrace">The external trace library to write to.</param>
        internal SemsTrace(ISemsExternalTrace externalTrace)
        {
            if (externalTrace == null)
            {
                throw new ArgumentNullException("externalTrace");
            }

            this.externalTrace = externalTrace;
        }

        public void WriteLine(SemsTraceComponent component, SemsTraceMetric metric, string msg)
        {
            // For component ComInterface, metric NotMetricRelated and msg "x", this writes "SEMS
            // ComInterface NotMetricRelated: x", because the enums print their member names.
            this.externalTrace.TraceMsg(string.Format(CultureInfo.InvariantCulture, "SEMS {0} {1}: {2}", component, metric, msg));
        }

        public void WriteLine(SemsTraceComponent component, SemsTraceMetric metric, string msg, params object[] args)
        {
            // The message is formatted before the prefix is added, so braces in msg are format
            // items here but literal text in the plain overload.
            this.WriteLine(component, metric, string.Format(CultureInfo.InvariantCulture, msg, args));
        }

        public ISemsExternalTrace SemsExternalTrace
        {
            get { return this.externalTrace; }
        }

        public void AOLogSupportFatal(string msg)
        {
            this.externalTrace.AOLogSupportFatal(msg);
        }

        public void AOLogSupportFatal(string msg, params object[] args)
        {
            this.externalTrace.AOLogSupportFatal(msg, args);
        }

        public void AOLogSupportError(string msg)
        {
            this.externalTrace.AOLogSupportError(msg);
        }

        public void AOLogSupportError(string msg, params object[] args)
        {
            this.externalTrace.AOLogSupportError(msg, args);
        }

        public void AOLogSupportWarning(string msg)
        {
            this.externalTrace.AOLogSupportWarning(msg);
        }

        public void AOLogSupportWarning(string msg, params object[] args)
        {
            this.externalTrace.AOLogSupportWarning(msg, args);
        }

        public void AOLogSupportInfo(string msg)
        {
            this.externalTrace.AOLogSupportInfo(msg);
        }

        public void AOLogSupportInfo(string msg, params object[] args)
        {
            this.externalTrace.AOLogSupportInfo(msg, args);
        }
    }
}
