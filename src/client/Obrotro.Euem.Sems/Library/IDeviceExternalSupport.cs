using System;
using System.IO;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// This interface allows for stubbing out access to devices that are not supported (or easily available) in test environments.
    /// </summary>
    internal interface IDeviceExternalSupport
    {
        /// <summary>
        /// Opens the specified device and returns a stream to it.
        /// </summary>
        /// <param name="deviceName">The name of the device to open (in Device namespace like "\\.\DevName" form).</param>
        /// <returns>A stream for the device, with IOControl support.</returns>
        /// <exception cref="IOException">Thrown if the device could not be opened.</exception>
        Stream OpenDevice(String deviceName);

        /// <summary>
        /// Closes the given opened device.
        /// </summary>
        /// <param name="device">The device stream to close.</param>
        void CloseDevice(Stream device);

        /// <summary>
        /// Sends an IOControl code to the specified device stream.
        /// See EnhancedVCSystemContentHandler.IOCTL_TRANSPORT_PATH_STATISTICS_W for an example use.
        /// </summary>
        /// <param name="device">The stream representing the device to talk to.</param>
        /// <param name="ioControlCode">The IOCTL code to send to the device.</param>
        /// <param name="optionInValue">Optional buffer of data to send to the device with the IOCTL.</param>
        /// <param name="optionOutValue">Optional buffer of data to receive the result back from the device after the IOCTL.</param>
        /// <returns>The return value from the IOCTL (which can technically be an error code).</returns>
        /// <exception cref="IOException">Thrown if there is something wrong in sending the IOCTL to the device.</exception>
        Int32 IOControl(Stream device, UInt32 ioControlCode, Byte[] optionInValue, Byte[] optionOutValue);
    }
}
