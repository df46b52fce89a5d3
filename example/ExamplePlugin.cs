/*
 * Prints each metric event it is given to the console. Initialize keeps the publisher and
 * registers Print for SemsMetricsPublishingEventArgs. Dispose unregisters that same handler and
 * drops the publisher, so it undoes Initialize.
 */
using System;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.MetricsPublishing;

namespace Obrotro.Euem.Sems.Example
{
    /// <summary>
    /// A SEMS plugin that prints every metric event SEMS publishes.
    /// </summary>
    internal class ExamplePlugin : ISemsPublishPlugin
    {
        private ISemsMetricsPublisher publisher;

        /// <summary>
        /// Constructor, called by the SEMS plugin loader.
        /// </summary>
        public ExamplePlugin()
        {
        }

        public void Initialize(ISemsMetricsPublisher publisher, ISemsRegistryAccessor config)
        {
            if (publisher == null)
            {
                throw new ArgumentNullException("publisher");
            }

            this.publisher = publisher;
            this.publisher.Register<SemsMetricsPublishingEventArgs>(this.Print);
            Console.WriteLine("ExamplePlugin: initialized.");
        }

        public void Dispose()
        {
            // The null check lets Dispose run before Initialize, or a second time, without
            // unregistering again.
            if (this.publisher != null)
            {
                this.publisher.Unregister<SemsMetricsPublishingEventArgs>(this.Print);
                this.publisher = null;
                Console.WriteLine("ExamplePlugin: disposed.");
            }
        }

        private void Print(object sender, SemsMetricsPublishingEventArgs e)
        {
            // The text after the prefix comes from the event's ToString.
            Console.WriteLine("ExamplePlugin: {0}", e);
        }
    }
}
