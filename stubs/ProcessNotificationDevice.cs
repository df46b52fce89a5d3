// Stand-in for the CtxRMPN process notification driver, which does not exist here: code in the process
// reports process starts and ends with ProcessStarted and ProcessEnded; every open device then reads the
// driver's 12-byte records (action, process id, parent process id), and the get-path IOCTL returns a
// started process's path as UTF-16 with its length in bytes. Closing a device ends its pending read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Opens the process notification device and answers its IOCTLs.
    /// </summary>
    internal class ProcessNotificationDevice : IDeviceExternalSupport
    {
        /// <summary>
        /// The size of a notification record.
        /// </summary>
        public const int RecordSize = 12;

        private const uint GetPathFunction = 0x801;

        private static readonly List<DeviceStream> openDevices = new List<DeviceStream>();

        private static readonly Dictionary<uint, string> processPaths = new Dictionary<uint, string>();

        /// <summary>
        /// Reports that a process has started.
        /// </summary>
        public static void ProcessStarted(uint processId, uint parentProcessId, string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            lock (openDevices)
            {
                processPaths[processId] = path;
                Notify(ProcessNotificationSupport.PROC_STARTED, processId, parentProcessId);
            }
        }

        /// <summary>
        /// Reports that a process has ended.
        /// </summary>
        public static void ProcessEnded(uint processId, uint parentProcessId)
        {
            lock (openDevices)
            {
                Notify(ProcessNotificationSupport.PROC_TERMINATED, processId, parentProcessId);
            }
        }

        private static void Notify(int action, uint processId, uint parentProcessId)
        {
            byte[] record = new byte[RecordSize];
            BitConverter.GetBytes(action).CopyTo(record, 0);
            BitConverter.GetBytes(processId).CopyTo(record, 4);
            BitConverter.GetBytes(parentProcessId).CopyTo(record, 8);
            foreach (DeviceStream device in openDevices)
            {
                device.Enqueue(record);
            }
        }

        public Stream OpenDevice(String deviceName)
        {
            if (deviceName != ProcessNotificationSupport.ProcessNotificationDriverName)
            {
                throw new IOException("No such device: " + deviceName);
            }

            DeviceStream device = new DeviceStream();
            lock (openDevices)
            {
                openDevices.Add(device);
            }
            return device;
        }

        public void CloseDevice(Stream device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            lock (openDevices)
            {
                openDevices.Remove((DeviceStream)device);
            }
            device.Close();
        }

        public Int32 IOControl(Stream device, UInt32 ioControlCode, Byte[] optionInValue, Byte[] optionOutValue)
        {
            // CTL_CODE keeps the function number in bits 2 to 13; this stub ignores the device
            // type, access and method bits.
            if (((ioControlCode >> 2) & 0xFFF) != GetPathFunction)
            {
                // registering for notifications: every open device is notified
                return 0;
            }

            string path;
            lock (openDevices)
            {
                processPaths.TryGetValue(BitConverter.ToUInt32(optionInValue, 0), out path);
            }
            byte[] pathBytes = Encoding.Unicode.GetBytes(path ?? string.Empty);
            Array.Copy(pathBytes, optionOutValue, Math.Min(pathBytes.Length, optionOutValue.Length));
            return pathBytes.Length;
        }

        /// <summary>
        /// An open device: reads block until records arrive or the device is closed.
        /// </summary>
        private class DeviceStream : Stream
        {
            private readonly Queue<byte[]> records = new Queue<byte[]>();

            private bool closed;

            internal void Enqueue(byte[] record)
            {
                lock (this.records)
                {
                    this.records.Enqueue(record);
                    Monitor.PulseAll(this.records);
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                lock (this.records)
                {
                    while (this.records.Count == 0 && !this.closed)
                    {
                        Monitor.Wait(this.records);
                    }

                    int read = 0;
                    // A count below RecordSize returns 0 while records are queued, though the
                    // Stream contract keeps 0 for end of stream, so buffers need at least
                    // RecordSize bytes.
                    while (this.records.Count > 0 && count - read >= RecordSize)
                    {
                        this.records.Dequeue().CopyTo(buffer, offset + read);
                        read += RecordSize;
                    }
                    return read;
                }
            }

            protected override void Dispose(bool disposing)
            {
                lock (this.records)
                {
                    this.closed = true;
                    Monitor.PulseAll(this.records);
                }
                base.Dispose(disposing);
            }

            public override bool CanRead { get { return true; } }

            public override bool CanSeek { get { return false; } }

            public override bool CanWrite { get { return false; } }

            public override long Length { get { throw new NotSupportedException(); } }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
        }
    }
}
