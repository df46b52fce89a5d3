using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Obrotro.Euem.Sems.Library
{
	/// <summary>
	/// Provides access to Sems registry values.
	/// </summary>
		internal interface ISemsRegistryAccessor : IDisposable 
    {
		/// <summary>
		/// Get the string registry value at the specified key.
		/// </summary>
		/// <param name="keyName">The key to retrieve the string value at.</param>
		/// <returns>The string registry entry. Empty string if no entry found.</returns>
		string GetStringEntry(string keyName);

		/// <summary>
		/// Get the string registry value at the specified key.
		/// </summary>
		/// <param name="keyName">The key to retrieve the string value at.</param>
		/// <param name="defaultValue">The value returned if the key is not found.</param>
		/// <returns>The string registry entry. The defaultValue if the key does not exist or is empty.</returns>
		string GetStringEntry(string keyName, string defaultValue);

		/// <summary>
		/// Get the uint registry value at the specified key.
		/// </summary>
		/// <param name="keyName">The key to retrieve the uint value at.</param>
		/// <returns>The uint registry entry. 0 if no entry found.</returns>
		uint GetDwordEntry(string keyName);

		/// <summary>
		/// Get the uint registry value at the specified key.
		/// </summary>
		/// <param name="keyName">The key to retrieve the uint value at.</param>
		/// <param name="defaultValue">The value returned if the key does not exist.</param>
		/// <returns>The uint registry entry. The defaultValue if the key does not exist or has no value.</returns>
		uint GetDwordEntry(string keyName, uint defaultValue);

		/// <summary>
		/// Enumerate subkeys of current registry node.
		/// </summary>
		ICollection<string> SubKeys { get; }

		/// <summary>
		/// <para>
		/// Open a subkey of this nodes key.
		/// </para>
		/// <para>
		/// Caller is not responsible for disposing of this object.
		/// </para>
		/// </summary>
		/// <param name="subkeyName">The name of the subkey to open.</param>
		/// <returns>An opened subkey - caller takes no responsibility of disposing of this object.</returns>
		ISemsRegistryAccessor OpenSubKey(string subkeyName);
    }
}
