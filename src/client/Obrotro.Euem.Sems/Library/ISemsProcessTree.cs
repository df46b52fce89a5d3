using System;
using System.Collections.Generic;

namespace Obrotro.Euem.Sems.Library
{
	/// <summary>
	/// <para>
	/// Maintains snapshot of process tree. Gathers process paths for specified process - caches for duration of session to prevent excessive 
	/// operating system calls.
	/// </para>
	/// <para>
	/// Terminated processes are removed which reduces the chance of pid reuse which causes incorrect paths being returned for target processes.
	/// </para>
	/// </summary>
    interface ISemsProcessTree
    {
		/// <summary>
		/// <para>
		/// Add a new process to the process tree. If a process already exists with the same parent id, it will be replaced.
		/// </para>
		/// <para> 
		/// The caller is responsible for validating session ids against UIntPtr.MaxValue, and IDs against UInt32.MaxValue. 
		/// This function may raise an overflow exception if values are out of bounds.
		/// </para>
		/// </summary>
		/// <param name="processId">The process id to add the process to the tree with.</param>
		/// <param name="parentProcessId">The parent process id to add the process to the tree with.</param>
		/// <param name="processExecPath">The path associated with the process.</param>
		void AddProcess(uint processId, uint parentProcessId, string processExecPath);

		/// <summary>
		/// <para>
		/// Mark the process referred to by the provided id as terminated.
		/// </para>
		/// <para>
		/// The caller is responsible for validating session ids against UIntPtr.MaxValue, and IDs against UInt32.MaxValue. 
		/// This function may raise an overflow exception if values are out of bounds.
		/// </para>
		/// </summary>
		/// <param name="processId">The process identifier to mark as terminated.</param>
		void ProcessDied(uint processId);

		/// <summary>
		/// <para>
		/// Get the executable path of the provided process id.
		/// </para>
		/// <para>
		/// The caller is responsible for validating session ids against UIntPtr.MaxValue, and IDs against UInt32.MaxValue. 
		/// This function may raise an overflow exception if values are out of bounds.
		/// </para>
		/// </summary>
		/// <param name="processId">The process id to obtain the executable path process for.</param>
		/// <returns>The provided process id's executable path. Empty string if not found.</returns>
		string GetProcessPath(uint processId);

		/// <summary>
		/// <para>
		/// Provided a process id, get the executable path of the monitored tree going all the way to the root of the process tree.
		/// </para>
		/// <para>
		/// The caller is responsible for validating session ids against UIntPtr.MaxValue, and IDs against UInt32.MaxValue. 
		/// This function may raise an overflow exception if values are out of bounds.
		/// </para>
		/// </summary>
		/// <param name="processId">The process id to retrieve the monitored execution path.</param>
		/// <returns>A list representing the path going from process -> parent -> parent. Empty list if not found.</returns>
		IList<string> GetTreePaths(uint processId);

		/// <summary>
		/// <para>
		/// Enables a client to be notified whenever a child of the provided process id is spawned.
		/// </para>
		/// <para>
		/// The caller is responsible for validating session ids against UIntPtr.MaxValue, and IDs against UInt32.MaxValue. 
		/// This function may raise an overflow exception if values are out of bounds.
		/// </para>
		/// </summary>
		/// <param name="cookie">Identifies the event handler in case of multiple handlers being registered which this will trigger.</param>
		/// <param name="processId">The process id to watch for new child process creations.</param>
		/// <param name="newChildEventHandler">Event handler to call when a new child process is spawned.</param>
		void RegisterForNewChildProcessNotification(uint cookie, uint processId, EventHandler<SemsNewChildProcessEventArgs> newChildEventHandler);

		/// <summary>
		/// <para>
		/// Deregister for all new process notification events for the provided process id.
		/// </para>
		/// <para>
		/// The caller is responsible for validating session ids against UIntPtr.MaxValue, and IDs against UInt32.MaxValue. 
		/// This function may raise an overflow exception if values are out of bounds.
		/// </para>
		/// </summary>
		/// <param name="processId">The process id to deregister for changes on.</param>
		void DeregisterForAllNewChildProcessNotification(uint processId);

		/// <summary>
		/// <para>
		/// Specify the session the process is currently assigned to.
		/// </para>
		/// <para>
		/// The caller is responsible for validating session ids against UIntPtr.MaxValue, and IDs against UInt32.MaxValue. 
		/// This function may raise an overflow exception if values are out of bounds.
		/// </para>
		/// </summary>
		/// <param name="processId">The process id to set the session id against.</param>
		/// <param name="sessionId">The session which the associated process id is scheduled on.</param>
		void SetProcessSession(uint processId, uint sessionId);
        
        /// <summary>
        /// <para>
        /// This method registers for explorer launch events.
        /// </para>
        /// <para>
        /// The provided event handler will only fire for process's which WTS does not deem are able to be 
        /// monitored (either they are not .net pe executables OR they are Win32 applications)
        /// </para>
        /// <para>
        /// The caller is responsible for validating session ids against UIntPtr.MaxValue, and IDs against UInt32.MaxValue. 
        /// This function may raise an overflow exception if values are out of bounds.
        /// </para>
        /// </summary>
        /// <param name="explorerLaunchEventHandler">Event handler to call when an explorer launch is detected.</param>
        void RegisterForExplorerNotification(EventHandler<SemsExplorerLaunchEventArgs> explorerLaunchEventHandler);
	}
}
