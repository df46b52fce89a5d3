using System;
using System.Collections.Generic;
using System.Collections;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// The tree is keyed by process id. A dead node stays linked while it still has descendants, so
    /// ancestry can be walked through it.
    /// </summary>
    internal class SemsProcessTree : ISemsProcessTree
    {
        #region Members

        /// <summary>
        /// Paths are matched by case-insensitive suffix.
        /// </summary>
        private const string userInitExecutablePathPortion = @"\system32\userinit.exe";
        private const string explorerExecutablePathPortion = @"\explorer.exe";
        /// <summary>
        /// A future registration expires this long after it was requested. Expired ones are pruned
        /// only when AddProcess runs.
        /// </summary>
        private const int defaultFutureRegistrationTimeoutMs = 10000;      // ten seconds

        /// <summary>
        /// Holds live processes only. Dead nodes leave this map but may remain in the tree.
        /// </summary>
        private Dictionary<uint, ProcessTreeNode> processes;
        /// <summary>
        /// Maps each registration cookie to the node it was registered on.
        /// </summary>
        private Dictionary<uint, ProcessTreeNode> launchSubtrees;
        /// <summary>
        /// Nodes of watch-listed processes, kept after death so GetTreePaths can still return their
        /// path.
        /// </summary>
        private Dictionary<uint, ProcessTreeNode> backupProcesses;
        /// <summary>
        /// A watch list of boxed process ids. Contains and Remove match by value equality of the
        /// boxed uint.
        /// </summary>
        private ArrayList processList;
        private ISemsTrace trace;

        private Dictionary<uint, FutureRegistration> futureRegistrations;
        private int futureRegistrationTimeoutMs;

        private EventHandler<SemsExplorerLaunchEventArgs> explorerLaunchEvent;

        private struct FutureRegistration
        {
            public uint cookie;
            public EventHandler<SemsNewChildProcessEventArgs> newChildEventHandler;
            public DateTime requestTime;

            public FutureRegistration(uint cookie, EventHandler<SemsNewChildProcessEventArgs> newChildEventHandler)
            {
                // Local clock time, compared with Now in AddProcess.
                this.requestTime = System.DateTime.Now;
                this.cookie = cookie;
                this.newChildEventHandler = newChildEventHandler;
            }
        }

        #endregion

        #region Constructors

        public SemsProcessTree(ISemsObjectFactory factory)
        {
            if (factory == null) { throw new ArgumentNullException("factory"); }

            this.trace = factory.CreateISemsTrace();

            processes = new Dictionary<uint, ProcessTreeNode>();
            backupProcesses = new Dictionary<uint, ProcessTreeNode>();
            processList = new System.Collections.ArrayList();
            launchSubtrees = new Dictionary<uint, ProcessTreeNode>();
            futureRegistrations = new Dictionary<uint, FutureRegistration>();
            futureRegistrationTimeoutMs = defaultFutureRegistrationTimeoutMs;
        }

        #endregion

        #region ISemsProcessTree Members

        /// <summary>
        /// Throws on a null path, on a self-parent, and, through Dictionary.Add, on an id that is
        /// already live. Expired future registrations are pruned first so a stale one is never
        /// applied to this process.
        /// </summary>
        public void AddProcess(uint processId, uint parentProcessId, string processExecPath)
        {
            if (processExecPath == null) { throw new ArgumentNullException("processExecPath"); }
            if (processId == parentProcessId) 
            { 
                throw new ArgumentException("A process cannot be its own parent", "processId"); 
            }

            //  Remove any out-of-date future notifications
            DateTime time = System.DateTime.Now;

            //  There seems to be a bug in this for the compact framework (see the MSDN documentation)
            //  so we perform the removal as a two step process. Look at the TimeSpan structre and work
            //  with the Days, Hours, Minutes properties.
            List<uint> removalList = new List<uint>();
            // The keys are collected first because removing entries while enumerating the
            // dictionary would throw InvalidOperationException.
            foreach (KeyValuePair<uint, FutureRegistration> kvp in this.futureRegistrations)
            {
                // With the default of 10000, a registration made at time 0 is dropped by any
                // AddProcess at 10001 ms or later.
                if (time.Subtract(kvp.Value.requestTime).TotalMilliseconds > this.futureRegistrationTimeoutMs) 
                {
                    removalList.Add(kvp.Key);
                }
            }
            foreach (uint key in removalList)
            {
                this.futureRegistrations.Remove(key);
            }

            //  Find the parent, and add the child
            ProcessTreeNode parentNode = null;

            // Only live parents are found. A child of a dead parent becomes a root even if the
            // parent's node is still linked in the tree.
            if (this.processes.ContainsKey(parentProcessId)) { parentNode = this.processes[parentProcessId]; }

            ProcessTreeNode newNode = new ProcessTreeNode(processExecPath, parentNode, processId);

            this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "Adding process {0} to the process tree. Parent {1}", newNode, parentNode);

            // This throws for a duplicate live id after pruning but before linking, so the tree is
            // left unchanged.
            this.processes.Add(processId, newNode);
            // Children of a parent whose path contains the checked shell name go on the watch
            // list. This match is case-sensitive.
            if (parentNode != null && parentNode.path.Contains("wfshell.exe"))
            {
                this.AddApplicationLaunchProcess(processId);
            }
            
            if (parentNode != null)
            {
                parentNode.directChildren.Add(newNode);

                //  If the parent node, and all it's ancestors are flagged to be notified, we
                //  send a notification event to all those ancestors
                if (parentNode.toBeNotified)
                {
                    this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "Notifying parents listeners");
                    // The walk stops at the first ancestor that is not flagged. Each ancestor with
                    // a handler is called with its own eventCookie.
                    for (ProcessTreeNode parent = parentNode; parent != null && parent.toBeNotified; parent = parent.parent)
                    {
                        if (parent.newChildEvent != null)
                        {
                            this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "Notifying listener on node {0}", parent);

                            parent.newChildEvent(this, new SemsNewChildProcessEventArgs(parent.eventCookie, processId));
                        }
                    }
                }

				// sessionId was copied from the parent when the node was built, so it is null
				// until the parent's session is known.
				if (this.explorerLaunchEvent != null && newNode.sessionId != null)            
				{   
					if (processExecPath.EndsWith(explorerExecutablePathPortion, StringComparison.CurrentCultureIgnoreCase)
						&& parentNode.path.EndsWith(userInitExecutablePathPortion, StringComparison.CurrentCultureIgnoreCase)
                       )
					{
						SemsExplorerLaunchEventArgs args = new SemsExplorerLaunchEventArgs(newNode.sessionId.Value, processId);
						explorerLaunchEvent(this, args);
					}
				}
            }

            //  See if there are any future registrations for this process Id, and if so, 
            //  perform the registration.
            if (this.futureRegistrations.ContainsKey(processId))
            {
                // The node exists by now, so the registration can attach to it. If its cookie is
                // already in use, the ArgumentException escapes AddProcess after the process has
                // been added.
                FutureRegistration details = this.futureRegistrations[processId];
                this.futureRegistrations.Remove(processId);
                this.RegisterForNewChildProcessNotification(details.cookie, processId, details.newChildEventHandler);
            }
        }

        public void ProcessDied(uint processId)
        {
            this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "Process {0} died, removing from process tree", processId);
			// This must run before the removal below, because it reads the node from processes. An
			// unknown id changes nothing.
			CopyProcessEntryToBackup(processId);
            if (this.processes.ContainsKey(processId))
            {
                ProcessTreeNode node = this.processes[processId];
                // The node can stay reachable through its parent's children after it leaves the
                // map.
                node.NowDead();
                this.processes.Remove(processId);
            }
        }

        /// <summary>
        /// Returns null for unknown or dead processes.
        /// </summary>
        public string GetProcessPath(uint processId)
        {
            string result = null;
            if (this.processes.ContainsKey(processId))
            {
                result = this.processes[processId].path;
            }
            return result;
        }

        /// <summary>
        /// For a live process this returns its path first, then each ancestor up to the root, and
        /// takes the process off the watch list. For a dead, backed-up process it returns only its
        /// own path and drops the backup, so a second call returns an empty list.
        /// </summary>
        public IList<string> GetTreePaths(uint processId)
        {
            List<string> result = new List<string>();
            if (this.processes.ContainsKey(processId))
            {
                for (ProcessTreeNode np = this.processes[processId]; np != null; np = np.parent)
                {
                    result.Add(np.path);
                }
                if (this.processList.Contains(processId))
                {
                    this.processList.Remove(processId);
                }
            }
			else if (backupProcesses.ContainsKey(processId))
			{
				ProcessTreeNode node = backupProcesses[processId];
				if(node != null) { result.Add(node.path); }
                this.DeleteApplicationLaunchProcess(processId);
			}
            return result;
        }

        /// <summary>
        /// A cookie can be used by only one live registration. For a process not yet in the tree,
        /// the request is parked as a future registration. Otherwise the handler is called at once
        /// for every existing live descendant.
        /// </summary>
        public void RegisterForNewChildProcessNotification(uint cookie, uint processId,
            EventHandler<SemsNewChildProcessEventArgs> newChildEventHandler)
        {
            if (newChildEventHandler == null) { throw new ArgumentNullException("newChildEventHandler"); }

            //  Assert this shouldn't happen, we only want to set one callback
            //  for a sub-tree of processes. Otherwise, the object who requested
            //  the most recent update would have their object deleted when the
            //  other object hits 0 AddRefs.
            if (this.launchSubtrees.ContainsKey(cookie))
            {
                throw new ArgumentException("Cookie already in use", "cookie");
            }

            //  Check that the process is already in the tree, and if so,
            //  set up the launch sub-tree. Otherwise, add it to the list
            //  of future registrations.
            if (this.processes.ContainsKey(processId))
            {
                ProcessTreeNode currentProcessNode = this.processes[processId];
                currentProcessNode.newChildEvent += newChildEventHandler;
                currentProcessNode.eventCookie = cookie;
                this.launchSubtrees.Add(cookie, currentProcessNode);

                this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "marking children of {0} as notifiers", currentProcessNode);

                currentProcessNode.VisitAllChildren(delegate(ProcessTreeNode childProcessNode) 
                { 
                    childProcessNode.toBeNotified = true;
                    // Dead nodes are flagged but not reported, since they have no id.
                    if (childProcessNode.processId != null)
                    {
                        // The registered process itself is not reported as its own child.
                        if (!object.ReferenceEquals(childProcessNode, currentProcessNode))
                        {
                            newChildEventHandler(this, new SemsNewChildProcessEventArgs(cookie, childProcessNode.processId.Value));                      
                        }
                    }
                });
            }
            else
            {
                // The indexer replaces any earlier pending registration for the same process id.
                this.futureRegistrations[processId] = new FutureRegistration(cookie, newChildEventHandler);
            }
        }

        /// <summary>
        /// An unknown cookie does nothing. Pending future registrations are not searched, so one
        /// made with this cookie can still be applied later.
        /// </summary>
        public void DeregisterForAllNewChildProcessNotification(uint cookie)
        {
            //  Check to see if the cookie is in the list of launch subtrees.
            if (this.launchSubtrees.ContainsKey(cookie))
            {
                ProcessTreeNode subtree = this.launchSubtrees[cookie];
                this.launchSubtrees.Remove(cookie);

                // only the subtree's own node holds this cookie's handler; nodes below it may hold other registrations'
                subtree.newChildEvent = null;
                // The flags are shared by overlapping subtrees, so they are all cleared and then
                // re-marked from the registrations that remain.
                subtree.VisitAllChildren(delegate(ProcessTreeNode childNode)
                {
                    childNode.toBeNotified = false;
                } );

                // the registrations that remain keep marking their own subtrees, wherever they overlap with this one
                foreach (ProcessTreeNode remaining in this.launchSubtrees.Values)
                {
                    remaining.VisitAllChildren(delegate(ProcessTreeNode childNode)
                    {
                        childNode.toBeNotified = true;
                    } );
                }
            }
        }
  
        /// <summary>
        /// An unknown process does nothing. The session is set on the process and on each ancestor,
        /// up to and including the userinit node or the root. Existing children keep their old
        /// value; only new children inherit it.
        /// </summary>
        public void SetProcessSession(uint processId, uint sessionId)
        {
            if (!this.processes.ContainsKey(processId))
            {
                return;
            }

            ProcessTreeNode currentNode;
            currentNode = this.processes[processId];
            do
            {
                currentNode.sessionId = sessionId;
                if (currentNode.path.EndsWith(SemsProcessTree.userInitExecutablePathPortion, StringComparison.CurrentCultureIgnoreCase))
                {
                    break;
                }
                currentNode = currentNode.parent;
            }
            while (currentNode != null);

        }

        /// <summary>
        /// Handlers only accumulate; there is no matching removal.
        /// </summary>
        public void RegisterForExplorerNotification(EventHandler<SemsExplorerLaunchEventArgs> explorerLaunchEventHandler)
        {
            if (explorerLaunchEventHandler == null)
            {
                throw new ArgumentNullException("explorerLaunchEventHandler");
            }

            this.explorerLaunchEvent += explorerLaunchEventHandler;
        }
        /// <summary>
        /// Special method for calling from ProcessPath validation routine, we add the process
        /// in the process List only if it is its NOT already present
        /// This is to avoid override of previously added process during process start. 
        /// </summary>
        /// <param name="processId"></param>
        public void AddApplicationLaunchProcess(uint processId)
        {
            this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "AddApplicationLaunchProcess : Add the processID = {0} to the array List", processId);
            // A duplicate id is ignored, so the first addition stands.
            if (processList.Contains(processId))
                return;

            int res = processList.Add(processId);
            if (res < 0)
            {
                this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "AddApplicationLaunchProcess :: Addition of processid ={0} to the arraylist failed", processId);
            }

        }
		/// <summary>
		/// Special method for calling from send path call back routine,
		/// When we successfully received the process path, we can take this processid out of our watch list.
		/// </summary>
        /// <param name="processId"></param>
        public void DeleteApplicationLaunchProcess(uint processId)
        {
            this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "DeleteApplicationLaunchProcess : Delete the processId {0} from the array List", processId);
            // Both the backup entry and the watch-list entry are dropped.
            if (backupProcesses.ContainsKey(processId))
            {
                backupProcesses.Remove(processId);
            }
            if (processList.Contains(processId))
            {
                processList.Remove(processId);
            }
        }
		/// <summary>
		/// Special method for calling from processdied call back routine.
		/// This is special case where we have to maintain process tree for child report callbacks. 
		/// </summary>
		/// <param name="processId"></param>
		public void CopyProcessEntryToBackup(uint processId)
		{
            // Only watch-listed processes are backed up. An older backup for a reused id is
            // replaced.
            if(processList.Contains(processId))
            {
                if (this.processes.ContainsKey(processId))
                {
                    ProcessTreeNode processentry = this.processes[processId];
                    this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "CopyProcessEntryToBackup : Verify if process ID ={0} already exists in the backup list ", processId);
                    if (backupProcesses.ContainsKey(processId))
                    {
                       backupProcesses.Remove(processId);
                        this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "CopyProcessEntryToBackup : Process ID ={0}, is removed from the backup container ", processId);
                    }
				    // The backup holds the same node object, so after NowDead its processId is
				    // null but its path is kept.
				    backupProcesses.Add(processId, processentry);
                    this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "CopyProcessEntryToBackup : Process ID ={0}, is added to the backup container ", processId);
                }
                else
                {
                    this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.MetricAgnostic, "CopyProcessEntryToBackup : The processId {0} is missing from the Process tree ", processId);
                }
            }
        }

        #endregion

        #region Test Instrumentation

        /// <summary>
        /// Throws KeyNotFoundException for unknown or dead ids.
        /// </summary>
        internal uint? GetProcessSession(uint processId)
        {
            return this.processes[processId].sessionId;
        }

        internal string GetStringForProcess(uint processId)
        {
            return this.processes[processId].ToString();
        }

        // Variable parameter exposed only for unit testing - allows us to control timeouts to values that see useful for
        // particular tests.
        internal int FutureRegistrationTimeoutMs
        {
            // The new value takes effect at the next pruning in AddProcess.
            set
            {
                this.futureRegistrationTimeoutMs = value;
            }
        }

        #endregion

        #region Inner classes

        private class ProcessTreeNode
        {
            public delegate void ChildNodeAction(ProcessTreeNode childProcessNode);

            public string path;
            public ProcessTreeNode parent;
            public uint? processId;
            public uint? sessionId;
            public EventHandler<SemsNewChildProcessEventArgs> newChildEvent;
            public uint eventCookie;
            public bool toBeNotified;
            public List<ProcessTreeNode> directChildren;

            /// <summary>
            /// The notify flag and sessionId are copied from the parent once, at creation. Later
            /// changes to the parent do not reach existing children.
            /// </summary>
            public ProcessTreeNode(string path, ProcessTreeNode parent, uint processId)
            {
                this.path = path;
                this.parent = parent;
                this.processId = processId;
                this.sessionId = null;

                if (parent != null)
                {
                    this.toBeNotified = parent.toBeNotified;
                    this.sessionId = parent.sessionId;
                }

                directChildren = new List<ProcessTreeNode>();
            }

            /// <summary>
            /// A null processId marks the node as dead. For example, if dead A has only child B and
            /// B dies, B is unlinked from A, then A is unlinked from its own parent.
            /// </summary>
            public void NowDead()
            {
                this.processId = null;
                if (!this.HasChildren)
                {
                    //  If we have to process becomes dead, and we don't have children, this 
                    //  process tree node is useless now. Follow the parent chain and remove
                    //  this processnode
                    ProcessTreeNode childNode, parentNode;
                    childNode = this;
                    parentNode = this.parent;

                    while (parentNode != null)
                    {
                        parentNode.directChildren.Remove(childNode);
                        // Stop at the first ancestor that is alive or still has other children.
                        if (parentNode.processId != null || parentNode.HasChildren)
                        {
                            // No need to go up the tree any more, they are still
                            // alive or still hold living descendants.
                            break;
                        }
                        childNode = parentNode;
                        parentNode = childNode.parent;
                    }
                }
            }

            /// <summary>
            /// Uses an explicit stack, so deep trees do not recurse. The starting node and dead
            /// nodes are visited too, and the order of visits is not fixed.
            /// </summary>
            public void VisitAllChildren(ChildNodeAction action)
            {
                Stack<ProcessTreeNode> stack = new Stack<ProcessTreeNode>();
                stack.Push(this);

                while (stack.Count > 0)
                {
                    ProcessTreeNode node = stack.Pop();
                    action(node);
                    if (0 < node.directChildren.Count)
                    {
                        foreach (ProcessTreeNode child in node.directChildren)
                        {
                            stack.Push(child);
                        }
                    }
                }
            }

            public bool HasChildren { get { return this.directChildren.Count > 0; } }

            public override string ToString()
            {
                // A dead node's processId is null and formats as an empty string.
                return string.Format("(process {0} - '{1}')", this.processId, this.path);
            }
        }

        #endregion
    }
}
