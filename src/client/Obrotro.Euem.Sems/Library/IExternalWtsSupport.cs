namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// This interface allows for stubbing out access to the Terminal Services functionality used by the SEMS class.
    /// Terminal Services is not supported or easily available in all environments.
    /// This can therefore be used to enable tests to be run on machines where Windows Server TS is not installed or is
    /// not in a particular state.
    /// </summary>
    internal interface IExternalWtsSupport {

        /// <summary>
        /// Gets the session information for a particular session.
        /// Throws a MemberNotAvailableException if he guest OS does not support the provided 
        /// WTSQueryType and the session information thus cannot be returned.<p/>
        /// Note that the null string result is also returned if the size of the retrieved information is 0. 
        /// This will happen if the machine has no edge connection, for example. Callers must handle this scenario
        /// accordingly. The most likely behavior is that they should just be ignored to ensure an optional value is
        /// not inadvertently set to null or empty.
        /// </summary>
        /// <param name="sessionId">The ID of the session to retrieve the details of.</param>
        /// <param name="queryItem">Details the type of value to be returned. String return type is mandated by the parameter.</param>
        /// <returns>The retrieved string value if it is supported by the guest OS. If the size of the retrieved value is 0, returns null.</returns>
        string GetWtsSessionStringValue(uint sessionId, WtsQueryType queryItem);
    }
}
