/*
 * Overrides the proxy's queuing for one method: false makes an otherwise queued call run directly,
 * and true keeps it queued.
 */
using System;

namespace Obrotro.Euem.Sems.Library.MethodCallProcessing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false)]
    internal class QueuedMethodAttribute : Attribute {
        bool value;

        public QueuedMethodAttribute(bool value) {
            this.value = value;
        }

        public Boolean Value {
            get {
                return value;
            }
        }
    }
}
