using System;
using System.Threading;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems
{
    /// <summary>
    /// The SEMS loader: starts SEMS, runs it until a line is entered or standard input ends, then stops it.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Starts and stops SEMS.
        /// </summary>
        /// <returns>0 when SEMS ran, 1 when it did not start.</returns>
        public static int Main()
        {
            using (SemsObjectFactory factory = CreateObjectFactory())
            using (SemsController controller = new SemsController(factory, new NamedEventSupport()))
            {
                if (!Start(controller))
                {
                    Console.WriteLine("SEMS did not start; the event log says why.");
                    return 1;
                }

                Console.WriteLine("SEMS started; enter a line to stop it.");
                Console.ReadLine();
                controller.Stop();
                Console.WriteLine("SEMS stopped.");
                return 0;
            }
        }

        /// <summary>
        /// Reads the product from the registry and creates the object factory over the host services.
        /// </summary>
        internal static SemsObjectFactory CreateObjectFactory()
        {
            SemsExternalRegistryAccess registry = new SemsExternalRegistryAccess();
            ProductInformation.Initialize(registry);

            return new SemsObjectFactory(new SemsExternalTrace(), new SemsExternalEventLog(), new ComClassFactoryRegistration(),
                registry, new SmcProvider(), new TimestampSource(), new ProcessNotificationDevice(), new PathMapping(), new WtsSupport());
        }

        /// <summary>
        /// Starts SEMS and waits for the result.
        /// </summary>
        /// <param name="controller">The controller to start SEMS with.</param>
        /// <returns>Whether SEMS started.</returns>
        internal static bool Start(SemsController controller)
        {
            bool started = false;
            using (ManualResetEvent completed = new ManualResetEvent(false))
            {
                controller.Start(delegate(bool success)
                {
                    started = success;
                    completed.Set();
                });
                completed.WaitOne();
            }
            return started;
        }
    }
}
