using System.Threading;
using Microsoft.Win32;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Opens keys of HKEY_LOCAL_MACHINE through Microsoft.Win32.Registry.
    /// </summary>
    internal class SemsExternalRegistryAccess : ISemsExternalRegistryAccess
    {
        private static int keysOpened;

        public RegistryKey OpenHklmRegistry(string hklmSubkey)
        {
            // Mono shares one handle between open keys of the same name and access, so closing one closes the other
            // (SemsLog closes its key at each start, which would close the key RegistryAccess keeps open); each key is
            // therefore opened under a name of its own: Mono counts trailing separators in a key's name, and the key
            // still stands for the same folder, read afresh when it is opened.
            return Registry.LocalMachine.OpenSubKey(hklmSubkey + new string('\\', Interlocked.Increment(ref keysOpened)));
        }
    }
}
