/*
 * Declares a publisher that receives metrics event arguments from a sender, and lets listeners
 * register and unregister handlers typed by a SemsMetricsPublishingEventArgs subtype.
 */
#pragma warning disable 1591
using System;
using Obrotro.Euem.Sems.Library.MetricsPublishing;

namespace Obrotro.Euem.Sems.Library
{
    internal interface ISemsMetricsPublisher
    {
        void Publish(Object sender, SemsMetricsPublishingEventArgs e);
		void Register<T>(EventHandler<T> eventListener) where T : SemsMetricsPublishingEventArgs;
		void Unregister<T>(EventHandler<T> eventListener) where T : SemsMetricsPublishingEventArgs;
	}
}
#pragma warning restore 1591
