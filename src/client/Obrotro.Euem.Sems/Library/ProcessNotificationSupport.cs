using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.Tracing;

using System.Runtime.InteropServices;
namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Class to support communications with the process notification driver and maintaining an internal model
    /// of the process tree.  The process tree contains additional process information (like which terminal session it's for) for
    /// applications that we need to monitor, and pruning of the process tree is done accordingly to remove memory leaks.
    /// </summary>
    class ProcessNotificationSupport : IProcessNotificationSupport, IDisposable
    {
        #region Member Fields

        /// <summary>Name of the device driver that provides the oportunity to trap the creation and deletion of processes</summary>
        public const String ProcessNotificationDriverName = @"\\.\CtxRMPN";
        /// <summary>Size of the buffer to communicate with the driver</summary>
        private const int DriverBufferSize = 32768;

        /// <summary>Open Device handle to the process notification driver</summary>
        private Stream              stream;
        /// <summary>OS wrapper to provide support for accessing the process notification driver</summary>
        private IDeviceExternalSupport  deviceSupport;
        /// <summary>Factory interface to create instances of external helpers</summary>
        private ISemsObjectFactory  objectFactory;
        /// <summary>The thread that reads the notifications from the process notification driver</summary>
        private Thread              readerThread;
        /// <summary>Flag to set the thread function to terminate without destorying it</summary>
        private volatile Boolean    readerThreadRunning;
        /// <summary>Tree of processes, some of which require extra information</summary>
        private ISemsProcessTree    processTree;
        /// <summary>Trace interface to write tracing information with</summary>
        private ISemsTrace          trace;

        /// <summary>Thread synchronization event that is set once the reader thread has launched</summary>
        private EventWaitHandle     readerThreadStartedEvent;
        /// <summary>Thread synchronisation event that is used to make the reader thread use asynchronous I/O with the device driver</summary>
        private EventWaitHandle     readerThreadReadReadyEvent;

        /// <summary>
        /// This is created and initialized in StartDeviceReader before readerThread is set. The
        /// readerThread null check in the path getters therefore also guarantees this field is set.
        /// </summary>
        private ISemsProcessPathMapper pathMapper;

        /// <summary>Lock object for readerThreadReadReadyEvent</summary>
        private object              lockObject;

        private ISessionManager comInstance;

        #region IOCTL Fields

        #region Create I/O Ctrl Codes

        /// <summary>
        /// CtlCode takes one of these as bufferMethod. Only the low two bits are used.
        /// </summary>
        private const int METHOD_BUFFERED = 0;
        private const int METHOD_IN_DIRECT = 1;
        private const int METHOD_OUT_DIRECT = 2;
        private const int METHOD_NEITHER = 3;

        /// <summary>
        /// CtlCode takes one of these as access, shifted into bits 14 and 15.
        /// </summary>
        private const int FILE_ANY_ACCESS   = 0;
        private const int FILE_SPECIAL_ACCESS = 0;
        private const int FILE_READ_ACCESS      = 1;
        private const int FILE_WRITE_ACCESS     = 2;

        /// <summary>Device type used as the upper 16 bits of IOCTL control codes</summary>
        private const int RM_PN_DRIVER_ID = 33059;

        /// <summary>
        /// Function indexes placed into bits 2 to 13 of the control code.
        /// </summary>
        private const int IDX_REGISTER_FOR_NOTIFICATIONS    = 0x800;    //  2048
        private const int IDX_GETPATH_FOR_PID               = 0x801;    //  2049

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(
           UIntPtr hKey,
           string subKey,
           int ulOptions,
           int samDesired,
           out UIntPtr hkResult);

        /// <summary>
        /// The value is read as Unicode into the StringBuilder. lpcbData is a size in bytes, both
        /// on input and on output.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegQueryValueEx(
           UIntPtr hKey,
           string lpValueName,
           int lpReserved,
           out uint lpType,
           System.Text.StringBuilder lpData,
           ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(
           UIntPtr hKey
        );

        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        /// <summary>
        /// Makes a 32-bit process read the 64-bit registry view, so the same key is found whatever
        /// the process bitness.
        /// </summary>
        public static int KEY_WOW64_64KEY = 0x100;
        public static int KEY_READ = 131097;

        #endregion

        #region Device Notification Actions

        /// <summary>
        /// Action from the driver to indicate termination of a process
        /// </summary>
        public const int PROC_TERMINATED = 0;
        /// <summary>
        /// Action from the driver to indicate creation of a process
        /// </summary>
        public const int PROC_STARTED = 1;
        /// <summary>
        /// Action from the driver not currently handled.  DEREF is a message sent from the driver
        /// to indicate to release resources relating to notifications through the driver for the specified
        /// process id.  I'm assuming this is sent for each call to RegisterForProcessNotifications (as
        /// opposed to only once for each open handle to the driver/device)
        /// </summary>
        public const int PROC_DEREF = 2;

        #endregion
        
        #region CTL_CODE macro

        private static uint CtlCode(uint deviceType, uint function, uint bufferMethod, uint access)
        {
            // There is no masking, so function must fit in 12 bits and access and bufferMethod in
            // 2 bits each. For example, deviceType 1, function 0x800, METHOD_BUFFERED and
            // FILE_ANY_ACCESS give 0x10000 | 0x2000 = 0x12000.
            return (deviceType << 16) | (access << 14) | (function << 2) | bufferMethod;
        }

        #endregion

        #endregion

        #endregion

        #region Construction / Destruction

        /// <summary>
        /// Instantiates an instance of the class, given the creation objects
        /// </summary>
        /// <param name="factory">Object factory to create framework components</param>
        /// <param name="deviceSupport">Object to used to open and access the process notification driver</param>
        internal ProcessNotificationSupport(ISemsObjectFactory factory, IDeviceExternalSupport deviceSupport, ISessionManager comInstance)
        {
            // All three arguments are required.
            if (factory == null)
                throw new ArgumentNullException("factory");
            if (deviceSupport == null)
                throw new ArgumentNullException("deviceSupport");
            if (comInstance == null)
                throw new ArgumentNullException("comInstance");

            // Guards readerThreadReadReadyEvent between readCallback and Dispose, which closes the
            // event and sets it to null.
            this.lockObject = new object();

            this.objectFactory = factory;
            this.trace = factory.CreateISemsTrace();
            this.deviceSupport = deviceSupport;
            this.comInstance = comInstance;
            this.processTree = factory.CreateISemsProcessTree();
            // Manual reset, so once set it stays set and StartDeviceReader's single wait returns.
            // It is also set in the reader's finally block.
            this.readerThreadStartedEvent = new ManualResetEvent(false);
            // Auto reset: each Set releases one wait and clears, so each read completion or stop
            // request wakes the reader once.
            this.readerThreadReadReadyEvent = new AutoResetEvent(false);

            // EUEM-62223: We need to report application-launch time, being Explorer's start-time
            // that means, register our explore event handler with ProcessTree so that we can get
            // explorer events
            this.processTree.RegisterForExplorerNotification(new EventHandler<SemsExplorerLaunchEventArgs>(this.ExplorerEventHandler));
        }

        // Exposed for UT
        internal void ExplorerEventHandler(object sender, SemsExplorerLaunchEventArgs args)
        {
            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.Startup, "Notified of explorer start, process Id={0}, session={1}", args.ExplorerProcessId, args.SessionId);

            // Get the startup metrics object for the session
            IServerStartupMetrics serverStartupMetrics = this.comInstance.ServerStartupMetrics((int)args.SessionId, comInstance.GetWinstationNameForSession(args.SessionId));

            // Null when the registry lookup fails; it is passed on as is.
            string appName = GetPublishedApplicationName(args.SessionId);

            // TickCount is milliseconds since boot. The uint cast keeps the value rising past
            // int.MaxValue until it wraps at 2^32 ms, about 49.7 days.
            serverStartupMetrics.RecordApplicationLaunchStart(args.ExplorerProcessId, appName, (uint)System.Environment.TickCount);
        }

        internal string GetPublishedApplicationName(UInt32 SessionID)
        {
            // The first failing step clears this flag, and later steps are skipped.
            bool dataOk = true;
            UIntPtr hKey = UIntPtr.Zero;
            string publishedApplicationName = null;

            // One key per session. For example, session 3 reads "...\Session\3\Connection".
            string strKeyPath = @"Software\Obrotro\Ica\Session\" + SessionID.ToString() + @"\Connection";
            // A nonzero return means failure. No handle is closed when the open failed.
            if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, strKeyPath, 0, KEY_READ | KEY_WOW64_64KEY, out hKey) != 0)
            {
                dataOk = false;
            }

            if (dataOk == true)
            {
                uint lpcbData = 0; // buffer size
                uint lpType; // type of data in the registry value (unused)
                System.Text.StringBuilder lpData = null; // value to retrieve: data buffer
                // The first query passes no buffer, so it only returns the needed size in bytes. A
                // zero size counts as no value.
                if (RegQueryValueEx(hKey, "PublishedName", 0, out lpType, lpData, ref lpcbData) != 0 || lpcbData == 0)
                {
                    dataOk = false;
                }

                if (dataOk == true)
                {
                    // A byte count used as a character capacity leaves at least twice the room the
                    // value needs.
                    lpData = new System.Text.StringBuilder((int)lpcbData);
                    // The size from the first query is reused. If the value grew in between, this
                    // call fails and the name stays null.
                    if (RegQueryValueEx(hKey, "PublishedName", 0, out lpType, lpData, ref lpcbData) == 0)
                    {
                        publishedApplicationName = lpData.ToString();
                        this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, publishedApplicationName);
                    }
                    else
                    {
                        dataOk = false;
                    }
                }

                // The key is closed whenever it was opened, whatever the queries returned.
                RegCloseKey(hKey);
            }

            if (dataOk == false)
            {
                this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Failed to get the GetPublishedApplicationName");
            }

            return publishedApplicationName;
        }

        #endregion

        #region Thread Support Functions

        /// <summary>
        /// Mark the read completion event as set
        /// </summary>
        private void readCallback(IAsyncResult ar)
        {
            // This is done under lock control, because the readerThreadReadReadyEvent event could be
            // closed if the object is disposed before the read is completed.
            lock (lockObject)
            {
                if (readerThreadReadReadyEvent != null)
                {
                    this.readerThreadReadReadyEvent.Set();
                }
            }
        }

        /// <summary>
        /// Body of the reader thread that collects driver information for the object
        /// </summary>
        private void readerThreadBody()
        {
            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Started notification driver reader thread");

            try
            {
                // One buffer is reused for every read. readStream wraps it, so the reader parses
                // exactly what BeginRead filled.
                byte[] buffer = new byte[DriverBufferSize];

                MemoryStream readStream = new MemoryStream(buffer);
                // The encoding only affects character reads. The integer fields are read
                // little-endian.
                BinaryReader reader = new BinaryReader(readStream, System.Text.Encoding.Unicode);

                // Signal that the thread is done with it's prologue
                this.readerThreadRunning = true;
                // Set only after readerThreadRunning is true, so StartDeviceReader returns with
                // the loop ready to run.
                this.readerThreadStartedEvent.Set();

                // To enable us to safely terminate the device driver and the reader thread from another thread
                // don't use blocking I/O routines like stream.Read(...), but use asynchronous reading with a
                // wakeup (the readReadyEvent) so we can terminate the read loop (clearing readerThreadRunning)
                // and close the driver, after which this thread will terminate.
                while (this.readerThreadRunning == true)
                {
                    // Start the reading of the device driver
                    int nRead = 0;

                    // Only one read is outstanding at a time. Its completion callback sets
                    // readerThreadReadReadyEvent.
                    IAsyncResult readingHandle = stream.BeginRead(buffer, 0, DriverBufferSize, new AsyncCallback(this.readCallback), null);

                    // Unless we cancel the thread, wait for the I/O to complete
                    while ((this.readerThreadRunning == true) && (readingHandle.IsCompleted != true))
                    {
                        // A wake can come from StopDeviceReader instead of a completion, so the
                        // loop re-checks both conditions.
                        this.readerThreadReadReadyEvent.WaitOne();
                    }
                    // Retrieve the last result of the read operation, if processing wasn't interrupted
                    if (readingHandle.IsCompleted == true)
                    {
                        // When stopped before completion, nRead stays 0, nothing is parsed, and
                        // the outer loop then exits.
                        nRead = stream.EndRead(readingHandle);
                    }

                    this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Read {0} bytes from the driver", nRead);

                    // Rewinding is needed because the same buffer and stream are reused for every
                    // read.
                    readStream.Seek(0, SeekOrigin.Begin);
                    // Process every message contained in the data read from the driver
                    while (readStream.Position < nRead)
                    {
                        // Read the action code that specifies which message is being sent by the driver
                        int action = reader.ReadInt32();
                        // Each message is 12 bytes: action, current process id, parent process id.
                        // For example, nRead 24 holds two messages.
                        trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Read of action got {0}", action);
                        // Read the current process ID - all messages from the driver contain this
                        UInt32 currentPid = reader.ReadUInt32();
                        // Read the parent process ID - all messages from the driver contain this
                        UInt32 parentPid = reader.ReadUInt32();

                        switch (action)
                        {
                            case PROC_TERMINATED:
                                trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Driver notified process {0} terminated", currentPid);
                                try
                                {
                                    // The same lock is taken by the path getters, so tree changes
                                    // and lookups never overlap.
                                    lock (this.processTree)
                                    {
                                        this.processTree.ProcessDied(currentPid);
                                    }
                                }
                                catch (Exception e)
                                {
                                    trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Exception while calling ProcessDied {0}", e);
                                    // Ignore the exceptions to keep the driver reader thread running
                                }
                                break;
                            case PROC_STARTED:
                                // The path query sends just the 4-byte process id.
                                MemoryStream writeStream = new MemoryStream();
                                BinaryWriter writer = new BinaryWriter(writeStream);
                                // Write the process ID to fetch the path for to the driver
                                writer.Write(currentPid);

                                // A separate response buffer keeps the notification buffer being
                                // parsed from being overwritten.
                                byte[] writeBuffer = new byte[DriverBufferSize];
                                BinaryReader readPathReader = new BinaryReader(new MemoryStream(writeBuffer), System.Text.Encoding.Unicode);
                                // Send the query to the driver, and get back the response
                                int bytesRead = deviceSupport.IOControl(stream, CtlCode(RM_PN_DRIVER_ID, IDX_GETPATH_FOR_PID, METHOD_BUFFERED, FILE_ANY_ACCESS), writeStream.ToArray(), writeBuffer) / 2;
                                String path = new String(readPathReader.ReadChars(bytesRead), 0, bytesRead);
                                trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Driver notified process {0} started, parent {1}, path {2} (len {3})",
                                    currentPid, parentPid, path, bytesRead);
                                // Lock out the objects from other threads while accessing the tree data structure
                                try
                                {
                                    lock (this.processTree)
                                    {
                                        this.processTree.AddProcess(currentPid, parentPid, path);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Both kinds are swallowed. The cookie exception is expected,
                                    // so it is traced the same way as the rest.
                                    if (e is EuemInvalidProcessNotificationCookieException)
                                    {
                                        // This is an expected exception, so this only needs to be defined as a trace
                                        trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "EuemInvalidProcessNotificationCookieException caught: {0}", e);
                                    }
                                    else
                                    {
                                        trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Exception while calling AddProcess {0}", e);
                                    }
                                    // Ignore the exceptions to keep the driver reader thread running
                                }
                                break;
                            // PROC_DEREF, value 2, also lands here and is only traced.
                            default:
                                trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Unrecognised action code {0} read from the driver", action);
                                break;
                        }
                    }
                }
            }
            // Ignore the exceptions to keep the driver reader thread running
            catch (Exception e)
            {
                // Any exception reaching here ends the read loop and the thread, and no further
                // notifications are processed.
                this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Exception while reading from the driver: {0}", e);
            }
            finally
            {
                // Set again here so StartDeviceReader's wait returns even if the thread fails
                // before its prologue sets the event.
                this.readerThreadStartedEvent.Set();
            }

            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Finished notification driver reader thread");
        }

        #endregion

        #region IProcessNotificationSupport Members


        /// <summary>
        /// Gets the mapped execution paths of the tree of processes ending with the given process
        /// </summary>
        /// <param name="processId">Id of the process to stat</param>
        /// <returns>The execution paths, each mapped where the path mapper knows a mapping for it.</returns>
        public IList<String> GetProcessExecutionPaths(uint processId)
        {
            // readerThread is set only by StartDeviceReader, after pathMapper is created.
            if (this.readerThread == null)
            {
                throw new InvalidOperationException("Reader thread is not running");
            }

            List<string> mappedPaths = null;

            // make the following code thread safe
            lock (this.processTree)
            {
                IList<String> paths = this.processTree.GetTreePaths(processId);
                mappedPaths = new List<string>(paths.Count);

                foreach (String rawPath in paths)
                {
                    // A null mapping keeps the raw path, so the result has the same count and
                    // order as the tree paths.
                    String mapped = this.pathMapper.MapPath(rawPath);

                    if (mapped == null)
                    {
                        mapped = rawPath;
                    }
                    mappedPaths.Add(mapped);
                }
                this.trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Found {0} execution paths for the tree of processes ending with process {1}", mappedPaths.Count, processId);
            }
            // The list was built under the lock, so the caller can use it after the lock is
            // released.
            return mappedPaths;
        }

        /// <summary>
        /// Returns the path the process.
        /// It does not go through any tree to get relevant process details. 
        /// </summary>
        /// <param name="processId">Id of the process to stat</param>
        /// <returns>Path of the process</returns>
        public string GetDirectProcessExecutionPath(uint processId)
        {
            if (this.readerThread == null)
            {
                throw new InvalidOperationException("Reader thread is not running");
            }

            string processPath = null; // return value

            // make the following code thread safe
            lock (this.processTree)
            {
                IList<String> paths = this.processTree.GetTreePaths(processId);
                if (paths.Count > 0)
                {
                    // Only the first tree path is used.
                    processPath = this.pathMapper.MapPath(paths[0]);
                    if (processPath == null)
                    {
                        processPath = paths[0];
                    }
                } 
            }//END "lock(this.processTree)..."

            // Null may mean the start notification for this process has not been processed yet.
            // One retry is made after the wait.
            if (processPath == null)
            {// wait a while for process detail to flow through callbacks.
                // Blocks the calling thread for 2 seconds, outside the lock so the reader thread
                // can add the process.
                Thread.Sleep(2000);

                // see if we can get the detail now.
                lock (this.processTree)
                {
                    IList<String> paths = this.processTree.GetTreePaths(processId);
                    if (paths.Count > 0)
                    {
                        processPath = this.pathMapper.MapPath(paths[0]);
                        if (processPath == null)
                        {
                            processPath = paths[0];
                        }
                    }
                }
            }//END "if (processPath == null)"

            // Null when the process is still unknown after the retry.
            return processPath;
        }

        /// <summary>
        /// Open a handle to the device and kick off the device reader thread
        /// </summary>
        public void StartDeviceReader()
        {
            // Only one reader can exist at a time. StopDeviceReader clears readerThread, which
            // allows a later start.
            if (this.readerThread != null)
            {
                throw new InvalidOperationException("Reader thread is already started");
            }

            // A new mapper is created and initialized on every start.
            pathMapper = this.objectFactory.CreateISemsProcessPathMapper();
            pathMapper.Initialize();

            // Open the driver
            this.stream = deviceSupport.OpenDevice(ProcessNotificationDriverName);
            if (this.stream == null)
            {
                trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "StartDeviceReader::OpenDevice Fail");
                throw new IOException(@"failed to open device \\.\CtxRMPN");
            }

            // Register for notifications with it
            MemoryStream writeStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(writeStream);
            // The registration request is a single 4-byte zero, and no output buffer is given.
            writer.Write(0);
            deviceSupport.IOControl(stream, CtlCode(RM_PN_DRIVER_ID, IDX_REGISTER_FOR_NOTIFICATIONS, METHOD_BUFFERED, FILE_ANY_ACCESS), writeStream.ToArray(), null);

            // Start the reader thread 
            this.readerThread = new Thread(this.readerThreadBody);
            this.readerThread.Name = "Process Notification Reader";
            this.readerThread.Start();

            // Wait for it to kick into processing reads with the driver
            this.readerThreadStartedEvent.WaitOne();
        }

        /// <summary>
        /// Close the driver handle and kill the device reader thread
        /// </summary>
        public void StopDeviceReader()
        {
            // If the thread isn't running, it has previously been stopped, or hasn't been started
            if (this.readerThread != null)
            {
                // Stop the thread
                this.readerThreadRunning = false;
                // Wakeup the read waiter
                this.readerThreadReadReadyEvent.Set();

                // Wait for the thread to terminate
                readerThread.Join();
                // The device is closed only after Join returns, so the reader thread is no longer
                // using the stream when it is closed.
                readerThread = null;

                // Close the driver
                deviceSupport.CloseDevice(this.stream);
                this.stream = null;
            }
        }


        #region Process Notification I/F


        /// <summary>
        /// Requests notification of child process creation.  The call back provided is called each
        /// time a child process of the process identified by cookie is created.  The callback is
        /// uaranteed to be called within the object lock, so OnNewChildHander needs to do all
        /// required processing, while OnNewChildEvent can defer processing of incoming data
        /// to a seperate thread
        /// </summary>
        /// <param name="cookie">ID of the process to request child process notifications through the
        /// event</param>
        /// <param name="newChildHandler">Event handler to be called for each child process created</param>
        public void RequestNewChildCallbacks(UInt32 cookie, UInt32 parentProcessId, EventHandler<SemsNewChildProcessEventArgs> newChildHandler)
        {
            // Only the handler is checked. The cookie and parent id go to the process tree
            // unchanged.
            if (newChildHandler == null)
                throw new ArgumentNullException("newChildHandler");

            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.Startup, "RequestNewChildCallbacks for process {0}", parentProcessId);

            // Inform the process tree that we want notification of new child processes
            this.processTree.RegisterForNewChildProcessNotification(cookie, parentProcessId, newChildHandler);
        }

        /// <summary>
        /// Stops notification of child process creation for a notification already requested through
        /// RequestNewChileCallbacks
        /// </summary>
        /// <param name="cookie">The cookie used when calling RequestNewChildNotification</param>
        public void SuppressNewChildCallbacks(UInt32 cookie)
        {
            // Remove the event handler from the chain of handlers
            this.processTree.DeregisterForAllNewChildProcessNotification(cookie);
        }


        /// <summary>
        /// Identifies the session in which the process is run
        /// </summary>
        public void SetProcessSession(UInt32 processId, UInt32 sessionId)
        {
            this.processTree.SetProcessSession(processId, sessionId);
        }



        #endregion

        #endregion

        #region IDisposable Members

        /// <summary>
        /// A second call finds the thread stopped and both events null, and does nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The reader is stopped first, so its thread has exited before the events it waits on are
        /// closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // If there's a device reader thread, then terminate it
            this.StopDeviceReader();

            // Clean up our thread event objects
            if (readerThreadStartedEvent != null)
            {
                this.readerThreadStartedEvent.Close();
                this.readerThreadStartedEvent = null;
            }

            // Under lockObject, readCallback either sets the event before it is closed or sees
            // null afterwards.
            lock (lockObject)
            {
                if (readerThreadReadReadyEvent != null)
                {
                    this.readerThreadReadReadyEvent.Close();
                    this.readerThreadReadReadyEvent = null;
                }
            }
        }

        #endregion

    }
}
