// Stand-in for the maker's trace library, which does not exist here: trace messages and the
// support log's messages go to System.Diagnostics.Trace.
using System.Diagnostics;

namespace Obrotro.Euem.Sems.Library.Tracing
{
    /// <summary>
    /// Writes trace and support log messages to System.Diagnostics.Trace.
    /// </summary>
    internal class SemsExternalTrace : ISemsExternalTrace
    {
        public void TraceMsg(string msg)
        {
            Trace.WriteLine(msg);
        }

        public void TraceMsg(string msg, params object[] args)
        {
            Trace.WriteLine(string.Format(msg, args));
        }

        public void AOLogSupportFatal(string msg)
        {
            Trace.TraceError(msg);
        }

        public void AOLogSupportError(string msg)
        {
            Trace.TraceError(msg);
        }

        public void AOLogSupportWarning(string msg)
        {
            Trace.TraceWarning(msg);
        }

        public void AOLogSupportInfo(string msg)
        {
            Trace.TraceInformation(msg);
        }

        public void AOLogSupportFatal(string msg, params object[] args)
        {
            Trace.TraceError(msg, args);
        }

        public void AOLogSupportError(string msg, params object[] args)
        {
            Trace.TraceError(msg, args);
        }

        public void AOLogSupportWarning(string msg, params object[] args)
        {
            Trace.TraceWarning(msg, args);
        }

        public void AOLogSupportInfo(string msg, params object[] args)
        {
            Trace.TraceInformation(msg, args);
        }
    }
}
