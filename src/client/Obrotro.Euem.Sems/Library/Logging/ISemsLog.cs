/*
 * Defines the fixed set of log message identifiers and the logging contract that reports them at
 * three severity levels.
 */
namespace Obrotro.Euem.Sems.Library.Logging
{
	enum LogId
	{
		MethodProcessingQueueLengthLimitExceeded,
		MethodProcessingQueueLengthLimitRecovered,
		PluginLoaderFailed,
		PluginLoaderDuplicate,
		PluginLoaderUnloadFailed,
		SemsStartedSuccessfully,
		SemsStoppedSuccessfully,
		SemsFailedToStart,
		SemsStoppedAsThereAreNoPlugins
	}

	interface ISemsLog
	{
		/// <summary>
		/// Each level takes a LogId instead of free text, plus any number of extra arguments.
		/// </summary>
		void LogError(LogId errorCode, params object[] args);
		void LogWarning(LogId errorCode, params object[] args);
		void LogInfo(LogId errorCode, params object[] args);
		void ClearSuppression();
	}
}
