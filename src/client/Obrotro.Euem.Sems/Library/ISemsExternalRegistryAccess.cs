/*
 * Declares one call that opens a registry key from a subkey path.
 */
using Microsoft.Win32;

namespace Obrotro.Euem.Sems.Library
{
    internal interface ISemsExternalRegistryAccess
    {
        RegistryKey OpenHklmRegistry(string hklmSubkey);
    }
}
