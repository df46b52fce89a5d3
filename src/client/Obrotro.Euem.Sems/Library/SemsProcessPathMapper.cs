using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    // A 'standard' implementation of the path matching service.
    // ISemsProcessPathMapper implementation. Handles basic mapping of standard device
    // paths like '\Device\HarddiskVolume1\' to drive letter paths '\??\C:\'
    //
    // The Mapper also has a special case mapping for Device\Lanmanredirector, which is
    // the network drive hook. This is to handle the simple case where processes are running
    // directly off a network share.
    //
    // NOTE: we don't provide a mapping for device paths for local remote (RDP) paths. This is a
    // deliberate choice, becase:
    //      - RDP drives are unlikely to be used to host binaries which might interfere
    //        with agent metrics
    //      - it may be legitimate for multiple monitored apps to be launched from their local
    //        host machine, so you can't make assumptions that path mapping will be unique on the
    //        server for a given user
    //      - the path of the RDP mapped resources will change across sessions, making registry
    //        based config difficult
    //      Essentially, we expect that our server side config should not be changed based on
    //      the assumption that RDP mapped paths will have fixed values.        
    //
    // Other device name mappings may of course be required in future.
    internal class SemsProcessPathMapper : ISemsProcessPathMapper
    {
        private const string networkDeviceName = "LanmanRedirector";
        private IExternalPathMapping extPathMapper;
        private ISemsTrace trace;
        private Dictionary<string, string> deviceMap;
        private readonly Regex deviceRegEx;

        // Constructor. Takes the external interface as an argument
        public SemsProcessPathMapper(ISemsObjectFactory factory, IExternalPathMapping extPathMapper)
        {
            if (factory == null) { throw new ArgumentNullException("factory"); }
            if (extPathMapper == null) { throw new ArgumentNullException("extPathMapper"); }

            this.extPathMapper = extPathMapper;
            this.trace = factory.CreateISemsTrace();
            this.deviceMap = new Dictionary<string,string>();
            // Group 1 is the device prefix with no trailing '\', group 2 the device name, and
            // group 3 the rest, which starts with '\'. A bare '\Device\Name' with nothing after it
            // does not match.
            this.deviceRegEx = new Regex(@"^(\\Device\\(\w+))(\\.*$)");
        }

        /// <summary>
        /// Must run before MapPath can resolve local drives. Calling it again re-queries all 26
        /// letters but never removes entries already stored.
        /// </summary>
        public void Initialize()
        {
            // If a device is reported for several letters, later assignments overwrite earlier
            // ones, so the last letter wins.
            for (char driveLetter = 'A'; driveLetter <= 'Z'; ++driveLetter)
            {
                string deviceName = extPathMapper.GetDeviceForDriveLetter(driveLetter);
                if (deviceName != null)
                {
                    // Stored with no trailing '\', e.g. "C:", because group 3 supplies the
                    // separator.
                    deviceMap[deviceName] = driveLetter + ":";
                    this.trace.WriteLine(SemsTraceComponent.Infrastructure
                    , SemsTraceMetric.NotMetricRelated
                    , "Process path mapping initialisation: map for drive {0}: is {1}", driveLetter, deviceName);
                }
            }   
        }

        // Takes an NT device path like '\Device\HarddiskVolume1\file.exe' and maps to a
        // win32 style path like 'C:\file.exe'. The map provided at initialisation is the primary
        // method of mapping, but we also provide a fallback providing a rule for network paths.
        public string MapPath(string devicePath)
        {
            if(devicePath == null)
            {
                throw new ArgumentNullException("devicePath");
            }

            string result = null;
            Match parseResult = this.deviceRegEx.Match(devicePath);
            if (parseResult.Success)
            {
                // Ordinal, case-sensitive comparison; any other casing falls through to the device
                // map.
                if (networkDeviceName.Equals(parseResult.Groups[2].Value))
                {
                    //  Special case - if this is a mapped network drive, and the process
                    //  status says we need a non-standard mapping, start off with '\'
                    //
                    //  In this instance devicePath looks like '\Device\LanmanRedirector\<server>\path'
                    //  <server> is actually the remaining path elements. The eventual path
                    //  should be '\\server\path', so we prefix the remaining path (groups[3])
                    //  with a single '\'
                    result = @"\" + parseResult.Groups[3].Value;
                }
                else
                {
                    //  All other device paths map 'normally'
                    string devicePrefix = parseResult.Groups[1].Value;

                    // A lookup only succeeds when a key equals group 1 exactly, case-sensitively,
                    // e.g. '\Device\HarddiskVolume1'.
                    if (this.deviceMap.ContainsKey(devicePrefix))
                    {
                        // For example, "C:" + "\file.exe" gives "C:\file.exe".
                        result = deviceMap[devicePrefix] + parseResult.Groups[3].Value;
                    }
                }
            }

            // Paths that do not parse or have no mapping are traced and returned as null; no
            // exception is thrown.
            this.trace.WriteLine(SemsTraceComponent.Infrastructure
                    , SemsTraceMetric.NotMetricRelated
                    , "Process path mapping '{0}' to '{1}'", devicePath, result);

            return result;
        }

        public IExternalPathMapping SemsExternalPathMapping
        {
            get { return extPathMapper; }
        }
    }
}
