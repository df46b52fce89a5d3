// Stand-in for the maker's group policy library (GPFX), which does not exist here: the monitoring
// policy settings are read from the policy key HKLM\Software\Policies\Obrotro\ICA, as the policy
// library would find them there; an unset policy takes its default.
using System;
using Microsoft.Win32;

namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// Gives access to the monitoring policy settings.
    /// </summary>
    internal static class MonitoringAccessors
    {
        /// <summary>
        /// The policy key the settings are read from.
        /// </summary>
        public const string PolicyKeyName = @"Software\Policies\Obrotro\ICA";

        /// <summary>
        /// Gets the monitoring settings; null until Initialize is called.
        /// </summary>
        public static MonitoringSettings Settings { get; private set; }

        /// <summary>
        /// Makes the settings available.
        /// </summary>
        /// <param name="userPolicies">Whether user policies apply; machine policies are all this stand-in knows.</param>
        public static void Initialize(bool userPolicies)
        {
            Settings = new MonitoringSettings();
        }
    }

    /// <summary>
    /// The monitoring policy settings, read at each access so that a policy change applies at once.
    /// </summary>
    internal class MonitoringSettings
    {
        /// <summary>
        /// Gets whether the ICA roundtrip check is enabled (1) or not (0).
        /// </summary>
        public int IcaRoundTripCheckEnabled
        {
            get { return ReadPolicy("IcaRoundTripCheckEnabled", 1); }
        }

        /// <summary>
        /// Gets the ICA roundtrip check period in seconds.
        /// </summary>
        public int IcaRoundTripCheckPeriod
        {
            get { return ReadPolicy("IcaRoundTripCheckPeriod", 15); }
        }

        /// <summary>
        /// Gets whether the ICA roundtrip is checked while the user is idle (1) or not (0).
        /// </summary>
        public int IcaRoundTripCheckWhenIdle
        {
            get { return ReadPolicy("IcaRoundTripCheckWhenIdle", 0); }
        }

        private static int ReadPolicy(string name, int defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MonitoringAccessors.PolicyKeyName))
            {
                return key == null ? defaultValue : Convert.ToInt32(key.GetValue(name, defaultValue));
            }
        }
    }
}
