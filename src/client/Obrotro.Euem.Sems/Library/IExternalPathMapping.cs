/*
 * Declares one lookup from a drive letter character to a device name string.
 */
using System;

namespace Obrotro.Euem.Sems.Library
{
    internal interface IExternalPathMapping {
        String GetDeviceForDriveLetter (char drive);
    }
}
