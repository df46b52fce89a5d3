using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Provides race-free and type-safe access to a single registry key
    /// that may be an arbitrary sub-key of the SEMS configuration key.
    /// </summary>
    internal class RegistryAccess : ISemsRegistryAccessor, IDisposable
    {
        /// <summary>
        /// The name of the registry key from which SEMS is configured.
        /// </summary>
        public const string baseKeyName = @"Software\Obrotro\EUEM";

        /// <summary>
        /// The base registry key to read configuration from.
        /// </summary>
        private readonly RegistryKey baseKey;

        /// <summary>
        /// The SEMS trace object for this module.
        /// </summary>
        private readonly ISemsTrace trace;

        /// <summary>
        /// Boolean which serves a guard that this object has not already been disposed.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Construct from the SEMS object factory.
        /// </summary>
        /// <param name="factory">the object factory from which to construct</param>
        /// <param name="extAccess">an "external" registry accessor</param>
        internal RegistryAccess(ISemsObjectFactory factory, ISemsExternalRegistryAccess extAccess)
        {
            // Both arguments are checked before any registry or trace call, so a null argument
            // never leaves a half-built instance.
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            if (extAccess == null)
            {
                throw new ArgumentNullException("extAccess");
            }

            // don't use factory.OpenHklmRegistry because registry access may not have been enabled yet
            this.baseKey = extAccess.OpenHklmRegistry(RegistryAccess.baseKeyName);
            this.trace = factory.CreateISemsTrace();
        }

        /// <summary>
        /// Construct from an existing instance.
        /// </summary>
        /// <param name="trace">the diagnostics logger to use for our own tracing</param>
        /// <param name="baseKey">the base registry key to read configuration from</param>
        private RegistryAccess(ISemsTrace trace, RegistryKey baseKey)
        {
            // Used only by OpenSubKey. The new instance shares the parent's trace but owns the
            // sub-key, which its own Dispose closes without touching the parent.
            this.trace = trace;
            this.baseKey = baseKey;
        }

        /// <summary>
        /// Return the value of the registry entry with the specified name and type, or if such an
        /// entry does not exist or is the wrong type then return the default value, or if the default
        /// value is null throw an exception.
        /// </summary>
        /// <param name="entryName">the name of the registry entry to look for</param>
        /// <param name="expectedType">the data type expected of the registry entry</param>
        /// <param name="defaultValue">the value to return if the registry key is missing or the wrong type (may be null to throw an exception on error)</param>
        /// <returns>the value of the registry</returns>
        private object GetRegistryEntry(string entryName, RegistryValueKind expectedType, object defaultValue)
        {
            trace.WriteLine(
                SemsTraceComponent.Infrastructure,
                SemsTraceMetric.NotMetricRelated,
                "Looking for {1}:{0}.", expectedType, entryName);

            if (entryName == null)
            {
                throw new ArgumentNullException("entryName", "The entryName parameter may not be null.");
            }

            // A base key that could not be opened is treated like a missing entry: the default is
            // returned, or an exception is thrown when there is none.
            if (this.baseKey == null)
            {
                return ReturnDefaultValue(entryName, expectedType, "base key does not exist", defaultValue);
            }

            // Passing null as the GetValue default makes null mean "entry absent", since a present
            // entry never reads back as null.
            object value = this.baseKey.GetValue(entryName, null);
            if (value == null)
            {
                return ReturnDefaultValue(entryName, expectedType, "key does not exist", defaultValue);
            }

            // GetValue alone would hand back a value of any kind, so the kind is checked
            // separately. A string stored where a DWord is expected falls back to the default.
            RegistryValueKind actualType = this.baseKey.GetValueKind(entryName);
            if (expectedType != actualType)
            {
                return ReturnDefaultValue(
                    entryName, expectedType, 
                    string.Format(CultureInfo.CurrentCulture, "actual type {0} does not match", actualType), 
                    defaultValue);
            }

            trace.WriteLine(
                SemsTraceComponent.Infrastructure,
                SemsTraceMetric.NotMetricRelated,
                "Successfully read key {1}:{0} from the registry and it has a value of {2}.", expectedType, entryName, value);

            return value;
        }

        /// <summary>
        /// If defaultValue is null then raise an exception, otherwise return defaultValue.
        /// </summary>
        /// <param name="entryName">the registry entry name which was not found</param>
        /// <param name="expectedType">the data type expected of the registry entry</param>
        /// <param name="message">diagnostic text explaining why defaultValue is being used</param>
        /// <param name="defaultValue">the value to return (if it is not null)</param>
        /// <returns>defaultValue</returns>
        private object ReturnDefaultValue(string entryName, RegistryValueKind expectedType, string message, object defaultValue)
        {
            trace.WriteLine(
                SemsTraceComponent.Infrastructure,
                SemsTraceMetric.NotMetricRelated,
                "Key {0}:{1} - {2}, so using the default value {3} (null will raise an exception).",
                entryName, expectedType, message, defaultValue);

            // A null default marks the entry as required. This is how the one-argument overloads
            // turn a missing or mistyped entry into EuemRegistryEntryMissingException.
            if (defaultValue == null)
            {
                throw new EuemRegistryEntryMissingException(entryName);
            }

            return defaultValue;
        }

        public string GetStringEntry(string entryName)
        {
            return this.GetRegistryEntry(entryName, RegistryValueKind.String, null) as string;
        }

        public string GetStringEntry(string entryName, string defaultValue)
        {
            return this.GetRegistryEntry(entryName, RegistryValueKind.String, defaultValue) as string;
        }

        public uint GetDwordEntry(string entryName)
        {
            // A DWord entry reads back as a signed int, so the cast to uint restores the full
            // unsigned range. For example, a stored -1 is returned as 4294967295.
            return (uint)Convert.ToInt32(
                this.GetRegistryEntry(entryName, RegistryValueKind.DWord, null), 
                CultureInfo.CurrentCulture);
        }

        public uint GetDwordEntry(string entryName, uint defaultValue)
        {
            // The default is boxed as int rather than uint because Convert.ToInt32 on a uint above
            // int.MaxValue throws OverflowException. For example, 4294967295 is passed as -1 and
            // cast back to 4294967295.
            int intDefault = (int)defaultValue;
            return (uint)Convert.ToInt32(
                this.GetRegistryEntry(entryName, RegistryValueKind.DWord, intDefault), 
                CultureInfo.CurrentCulture);
        }

        public ICollection<string> SubKeys
        {
            get
            {
                if (this.baseKey == null)
                {
                    // An empty collection rather than null lets callers enumerate without checking
                    // whether the base key exists.
                    return new string[] { };
                }
                else
                {
                    return this.baseKey.GetSubKeyNames();
                }
            }
        }

        public ISemsRegistryAccessor OpenSubKey(string subkeyName)
        {
            trace.WriteLine(
                SemsTraceComponent.Infrastructure,
                SemsTraceMetric.NotMetricRelated,
                "Obtaining registry subkey called {0}", subkeyName);

            if (subkeyName == null)
            {
                throw new ArgumentNullException("subkeyName", "The subkeyName parameter may not be null.");
            }

            if (this.baseKey == null)
            {
                // Null is returned both when the base key is absent and when the sub-key does not
                // exist, so callers must check for null before use.
                return null;
            }

            RegistryKey subkey = this.baseKey.OpenSubKey(subkeyName);

            return subkey == null ? null : new RegistryAccess(trace, subkey);
        }

        public void Dispose()
        {
            if (!disposed)
            {
                // The flag is set before the key is closed, so a second Dispose call does nothing
                // even if the first Close threw.
                this.disposed = true;

                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.baseKey != null)
            {
                this.baseKey.Close();
            }
        }
    }
}
