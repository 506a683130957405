using System;

namespace SoftwareCommon.Services.LogManager
{
    /// <summary>
    /// Logs errors of the services that are given one.
    /// </summary>
    public interface ILogManager
    {
        void Error(string message, Exception exception = null);
    }
}
