/*
 * Writes error, warning and information entries to an injected event log sink, and can empty the
 * LoggedEvents registry subkey. Each entry uses the LogId's integer value as its event ID and
 * passes the arguments through unchanged. Both dependencies are required by the constructor, so
 * the methods use them without null checks.
 */
using System;
using Microsoft.Win32;
using Obrotro.Euem.Sems.Library;

namespace Obrotro.Euem.Sems.Library.Logging
{
    internal class SemsLog : ISemsLog
    {
        /// <summary>
        /// Name of the subkey whose values ClearSuppression deletes.
        /// </summary>
        public const string   LogSuppressionSubkey = "LoggedEvents";

        private readonly ISemsExternalEventLog systemLog;

        private readonly ISemsExternalRegistryAccess extRegistry;

        public SemsLog(ISemsExternalEventLog systemLog, ISemsExternalRegistryAccess extRegistry)
        {
            if (systemLog == null)
            {
                throw new ArgumentNullException("systemLog");
            }

            if (extRegistry == null)
            {
                throw new ArgumentNullException("extRegistry");
            }

            this.systemLog = systemLog;
            this.extRegistry = extRegistry;
        }


        public void LogError(LogId id, params Object[] args)
        {
            systemLog.WriteEvent((int)id, args, System.Diagnostics.EventLogEntryType.Error);
        }

        public void LogWarning(LogId id, params Object[] args)
        {
            systemLog.WriteEvent((int)id, args, System.Diagnostics.EventLogEntryType.Warning);
        }

        public void LogInfo(LogId id, params Object[] args)
        {
            systemLog.WriteEvent((int)id, args, System.Diagnostics.EventLogEntryType.Information);
        }

        public void ClearSuppression()
        {
            // A missing key or subkey is not an error: ClearSuppression then does nothing.
            RegistryKey key = extRegistry.OpenHklmRegistry("Software\\Obrotro\\EUEM");

            if (key != null)
            {
                // QueryValues lets the value names be listed, and SetValue is the right needed to
                // delete values; the subkey itself and any child keys are left in place.
                RegistryKey eventKey = key.OpenSubKey(LogSuppressionSubkey, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.QueryValues | System.Security.AccessControl.RegistryRights.SetValue);
                if (eventKey != null)
                {
                    // Every value name found is deleted, and an empty subkey leaves the loop with
                    // nothing to do.
                    foreach (string s in eventKey.GetValueNames())
                    {
                        eventKey.DeleteValue(s);
                    }
                    eventKey.Close();
                }
                key.Close();
            }
        }
    }
}
