namespace Obrotro.Euem.Sems.Library
{
	/// <summary>
	/// Sessions module information subset that this implementation is interested in.
	/// </summary>
	internal enum WtsQueryType
	{
		/// <summary>
		/// Members follow the order of the Windows WTS_INFO_CLASS values, starting at zero.
		/// Inserting or reordering members shifts every later value.
		/// </summary>
		WTSInitialProgram,
		WTSApplicationName,
		WTSWorkingDirectory,
		WTSOEMId,
		WTSSessionId,
		WTSUserName,
		WTSWinStationName,
		WTSDomainName,
		WTSConnectState,
		WTSClientBuildNumber,
		WTSClientName,
		WTSClientDirectory,
		WTSClientProductId,
		WTSClientHardwareId,
		WTSClientAddress,
		WTSClientDisplay,
		WTSClientProtocolType
	}
}
