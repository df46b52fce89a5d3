/*
 * A remoting proxy for a MarshalByRefObject that decides, call by call, whether to queue the call
 * on the processing queue or to invoke it directly on the wrapped object. A call is queued when
 * its method is declared by queueType, or when it is T's implementation of one of queueType's
 * methods, unless T's method carries a QueuedMethodAttribute of false. All other calls run at once
 * on the caller's thread and return their real result. A queued call returns straight away with a
 * null result, and its arguments come back as passed.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Messaging;
using System.Reflection;
using System.Security.Permissions;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library.MethodCallProcessing
{
    [SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.Infrastructure)]
    internal class RedirectMethodCallsThroughProcessingQueue<T> : RealProxy where T : MarshalByRefObject {
        private readonly IMethodCallProcessingQueue queue;
        private readonly ISemsTrace trace;
        private readonly Type queueType;
        private readonly T real;

        internal RedirectMethodCallsThroughProcessingQueue (ISemsObjectFactory factory, IMethodCallProcessingQueue queue, T real, Type queueType) :
                base(typeof(T)) {
            if (factory == null) {
                throw new ArgumentNullException("factory");
            }

            if (queue == null) {
                throw new ArgumentNullException("queue");
            }

            if (real == null) {
                throw new ArgumentNullException("real");
            }
            
            if (queueType == null) {
                throw new ArgumentNullException("queueType");
            }

            trace = factory.CreateISemsTrace();
            
            this.queue = queue;
            this.real = real;
            this.queueType = queueType;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.Infrastructure)]        
        public override IMessage Invoke(IMessage msg) {
            var mci = (IMethodCallMessage)msg;
            Object result = null;
            var args = mci.Args;

            var methodDeclaringType = mci.MethodBase.DeclaringType;
            // Example: when queueType is an interface that T implements, a call made through T's
            // own implementing method appears among the map's target methods, so it counts as
            // queueable just as a call declared on the interface does.
            var methodQueuable = (methodDeclaringType == queueType) || Array.IndexOf(typeof(T).GetInterfaceMap(queueType).TargetMethods, mci.MethodBase) >= 0;

            trace.WriteLine(
                SemsTraceComponent.MethodRedirection, SemsTraceMetric.NotMetricRelated, 
                "Method '{0}' is declared on type '{1}'.", mci.MethodName, methodDeclaringType);

            if (methodQueuable) {
                // The method is looked up by name on T, and inherited attributes count as well;
                // only the first attribute found is read.
                var attrs = typeof(T).GetMethod(mci.MethodName).GetCustomAttributes(typeof(QueuedMethodAttribute), true);
                if (attrs.Length > 0)
                {
                    methodQueuable = ((QueuedMethodAttribute)attrs[0]).Value;
                }                
            }
            
            if (methodQueuable) {
                trace.WriteLine(
                    SemsTraceComponent.MethodRedirection, SemsTraceMetric.NotMetricRelated, 
                    "Method call to method '{0}' with arguments '{1}' is for the class/interface we are proxying, so queueing onto the queue.",
                    mci.MethodName, mci.Args);
                
                // The wrapped object, not the proxy, is the queued target, so running the call
                // later does not pass back through this proxy.
                queue.AddMethod (real, mci.MethodName, mci.Args);
            }
            else
            {
                trace.WriteLine(
                    SemsTraceComponent.MethodRedirection, SemsTraceMetric.NotMetricRelated, 
                    "Method call to method '{0}' with arguments '{1}' is not for the class/interface we are proxying or is marked for direct call, so dealing with the call directly.",
                    mci.MethodName, mci.Args);
                
                try
                {
                    // Runs synchronously on the caller's thread, outside the queue and its
                    // ordering with queued calls.
                    result = mci.MethodBase.Invoke(real, args);
                } 
                catch (TargetInvocationException tie) {
                    trace.WriteLine(
                        SemsTraceComponent.MethodRedirection, SemsTraceMetric.NotMetricRelated, 
                        "Redircting call to method '{0}' with arguments '{1}' threw an exception:\n{2}.", mci.MethodName, mci.Args, tie.ToString());
                    
                    // Rethrows the target's own exception so the caller sees it as it would from a
                    // direct call, though its original stack trace is replaced.
                    throw tie.InnerException;
                }
            }
 
            // hand back the arguments too, so that a direct call's ref and out parameters reach the caller
            return new ReturnMessage (result, args, args.Length, null, mci);
        }
    }
}
