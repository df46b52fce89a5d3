// Stand-in for the ICA stack's session metrics calculator (SMC), which does not exist here: a session's
// metrics are the DWORD values Latency, ThroughputSent, ThroughputReceived, OutputBandwidth,
// InputBandwidth and ConnectTime of HKLM\Software\Obrotro\Ica\Session\<session id>\Smc.
using System;
using Microsoft.Win32;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Opens the SMC sessions.
    /// </summary>
    internal class SmcProvider : ISemsExternalSmcProvider
    {
        public ISmcSession GetSmcSession(UInt32 sessionId)
        {
            return new SmcSession(sessionId);
        }
    }

    /// <summary>
    /// The metrics of one session, read when opened and on Refresh; Invalidate drops them.
    /// </summary>
    internal class SmcSession : ISmcSession
    {
        private readonly string keyName;

        private int latency;
        private uint throughputSent;
        private uint throughputReceived;
        private uint outputBandwidth;
        private uint inputBandwidth;
        private uint connectTime;

        internal SmcSession(uint sessionId)
        {
            this.keyName = @"Software\Obrotro\Ica\Session\" + sessionId + @"\Smc";
            this.Refresh();
        }

        public int Latency { get { return this.latency; } }

        public uint ThroughputSent { get { return this.throughputSent; } }

        public uint ThroughputReceived { get { return this.throughputReceived; } }

        public uint OutputBandwidth { get { return this.outputBandwidth; } }

        public uint InputBandwidth { get { return this.inputBandwidth; } }

        public uint ConnectTime { get { return this.connectTime; } }

        public void Refresh()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(this.keyName))
            {
                this.latency = ReadValue(key, "Latency");
                this.throughputSent = (uint)ReadValue(key, "ThroughputSent");
                this.throughputReceived = (uint)ReadValue(key, "ThroughputReceived");
                this.outputBandwidth = (uint)ReadValue(key, "OutputBandwidth");
                this.inputBandwidth = (uint)ReadValue(key, "InputBandwidth");
                this.connectTime = (uint)ReadValue(key, "ConnectTime");
            }
        }

        public void Invalidate()
        {
            this.latency = 0;
            this.throughputSent = this.throughputReceived = this.outputBandwidth = this.inputBandwidth = this.connectTime = 0;
        }

        public void Dispose()
        {
            this.Invalidate();
        }

        private static int ReadValue(RegistryKey key, string name)
        {
            return key == null ? 0 : Convert.ToInt32(key.GetValue(name, 0));
        }
    }
}
