using System.Threading;

namespace Obrotro.Euem.Sems.Library.MethodCallProcessing
{
    /// <summary>
    /// Queues calls as target object, method name and arguments, and runs them on a dedicated
    /// thread once Start is called. When the length limit is reached, new calls are dropped and
    /// counted rather than queued.
    /// </summary>
    interface IMethodCallProcessingQueue
    {
        /// <summary>
        /// Add a new message.
        /// </summary>
        /// <param name="obj">The object the method should be invoked on.</param>
        /// <param name="name">The method name.</param>
        /// <param name="args">The arguments.</param>
        void AddMethod(object obj, string name, object[] args);

        /// <summary>
        /// Notification if a obj.Method is added to empty queue.
        ///
        /// Warning: MUST call Reset() after it is determined the queue in indeed empty.
        /// </summary>
        WaitHandle EmptyQueueWaitHandle { get; }

        /// <summary>
        /// Number of methods dropped due to queue/memory exhaustion.
        /// </summary>
        uint MethodsDroppedDueToQueueLengthLimit { get; }

        /// <summary>
        /// Length of queue.
        /// </summary>
        int QueueLength { get; }

        /// <summary>
        /// Start processing queue in dedicated thread.
        /// </summary>
        void Start();
    }
}
