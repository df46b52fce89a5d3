// Stand-in for QueryDosDevice, which does not exist here: the device that a drive letter maps to is
// the string value "<letter>:" of HKLM\System\DosDevices, e.g. "C:" = "\Device\HarddiskVolume1".
using System;
using Microsoft.Win32;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Maps drive letters to the devices read from the registry.
    /// </summary>
    internal class PathMapping : IExternalPathMapping
    {
        /// <summary>
        /// The key the drive letters' devices are read from.
        /// </summary>
        public const string DosDevicesKeyName = @"System\DosDevices";

        public String GetDeviceForDriveLetter(char drive)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DosDevicesKeyName))
            {
                return key == null ? null : key.GetValue(drive + ":") as string;
            }
        }
    }
}
