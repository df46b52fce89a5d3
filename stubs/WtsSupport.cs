// Stand-in for WTSQuerySessionInformation, which does not exist here: a session's information is the
// string value named after the WtsQueryType (e.g. "WTSUserName") of
// HKLM\Software\Obrotro\Ica\Session\<session id>\Wts.
using Microsoft.Win32;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Reads the sessions' information from the registry.
    /// </summary>
    internal class WtsSupport : IExternalWtsSupport
    {
        public string GetWtsSessionStringValue(uint sessionId, WtsQueryType queryItem)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\Ica\Session\" + sessionId + @"\Wts"))
            {
                string value = key == null ? null : key.GetValue(queryItem.ToString()) as string;
                return string.IsNullOrEmpty(value) ? null : value;
            }
        }
    }
}
