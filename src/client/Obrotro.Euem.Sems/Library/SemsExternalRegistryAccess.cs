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
            // (SemsLog closes the key that RegistryAccess keeps open); each key is therefore opened under a name of its
            // own, with trailing separators that Mono counts in the name but not in the folder the key stands for.
            return Registry.LocalMachine.OpenSubKey(hklmSubkey + new string('\\', Interlocked.Increment(ref keysOpened)));
        }
    }
}
