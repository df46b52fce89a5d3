using System;

namespace Obrotro.Euem.Sems.Library
{
	/// <summary>
	/// Plugin loading behind an interface; implementations must also be disposable.
	/// </summary>
	internal interface IPluginLoader : IDisposable {
		/// <summary>
		/// Locate and load all the known SEMS plugins on this machine.
		/// </summary>
		UInt32 LoadAllPlugins();

		/// <summary>
		/// If there are any plugins loaded through LoadAllPlugins, unload them all.
		/// </summary>
		void UnloadAllPlugins();
	}
}
