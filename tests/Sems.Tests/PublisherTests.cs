/*
 * Checks the plugin API through the host's event publisher: a plugin reads its own registry
 * subkey, and handlers receive only what they registered for. A handler that throws does not stop
 * the others from receiving the event.
 */
using System;
using System.Collections.Generic;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Xunit;

namespace Obrotro.Euem.Sems.Tests
{
    /// <summary>
    /// Job 10: the plugin API.
    /// </summary>
    public class PublisherTests
    {
        [Fact]
        public void PluginsReadTheirSubkeyAndReceiveWhatTheyRegisteredForUntilTheyUnregister()
        {
            SemsHost.Reset();
            // The plugin's subkey is written before the host is built, and the plugin's Setting is
            // expected to hold this value once the host exists.
            SemsHost.SetValue(SemsHost.PluginsKey + @"\Recorder", "Setting", "from the registry");
            using (SemsHost host = new SemsHost())
            {
                Assert.Equal("from the registry", RecordingPlugin.Setting);

                ISemsMetricsPublisher publisher = host.Factory.EventPublisher;
                List<SemsRoundtripEventArgs> roundtrips = new List<SemsRoundtripEventArgs>();
                EventHandler<SemsRoundtripEventArgs> failing = delegate { throw new InvalidOperationException(); };
                EventHandler<SemsRoundtripEventArgs> recording = (sender, e) => roundtrips.Add(e);
                // The throwing handler is registered first; the recording handler must still
                // receive the roundtrip.
                publisher.Register(failing);
                publisher.Register(recording);

                SemsRoundtripEventArgs roundtrip = new SemsRoundtripEventArgs(DateTime.Now, 1, "1:1", 5, 0, 0, 0, 0, 0, null);
                SemsSessionTerminationEventArgs termination = new SemsSessionTerminationEventArgs(DateTime.Now, 1, "1:1");
                publisher.Publish(this, roundtrip);
                publisher.Publish(this, termination);
                Assert.Equal(new[] { roundtrip }, roundtrips);
                // RecordingPlugin registered for the base event type, so it gets both the
                // roundtrip and the termination event; the roundtrip handler gets only the
                // roundtrip.
                Assert.Equal(new SemsMetricsPublishingEventArgs[] { roundtrip, termination }, RecordingPlugin.Received<SemsMetricsPublishingEventArgs>());

                publisher.Unregister(recording);
                publisher.Publish(this, roundtrip);
                // After Unregister, the publish adds nothing, so the list still holds only the
                // first roundtrip.
                Assert.Single(roundtrips);
            }
        }
    }
}
