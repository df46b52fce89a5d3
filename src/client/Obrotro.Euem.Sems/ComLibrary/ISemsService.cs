namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>
    /// The SEMS COM service: hands the components in a session the objects they report their measurements to.
    /// </summary>
    public interface ISemsService
    {
        /// <summary>
        /// Gets the object that receives the network performance measurements of a session.
        /// </summary>
        /// <param name="sessionId">The ICA session id.</param>
        /// <param name="callback">The callback that receives the monitoring settings.</param>
        IPerformanceMetrics PerformanceMetrics(int sessionId, ISemsPerformanceCallback callback);

        /// <summary>
        /// Gets the object that receives the client startup times of a session.
        /// </summary>
        /// <param name="sessionId">The ICA session id.</param>
        IClientStartupMetrics ClientStartupMetrics(int sessionId);

        /// <summary>
        /// Gets the object that receives the server startup metrics of a session.
        /// </summary>
        /// <param name="sessionId">The ICA session id.</param>
        /// <param name="winstationName">The name of the session's winstation.</param>
        IServerStartupMetrics ServerStartupMetrics(int sessionId, string winstationName);

        /// <summary>
        /// Gets the object that receives the status changes of a session.
        /// </summary>
        /// <param name="sessionId">The ICA session id.</param>
        ISessionStatus SessionStatus(int sessionId);
    }
}
