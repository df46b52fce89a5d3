using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Provides existing SMC sessions by session ID behind an interface.
    /// </summary>
    internal interface ISemsExternalSmcProvider
    {
        // Open an existing SMC session
        ISmcSession GetSmcSession(UInt32 sessionId);
    }
}
