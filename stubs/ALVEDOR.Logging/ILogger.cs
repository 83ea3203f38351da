// Stand-in for the maker's logging library ALVEDOR.Logging, which is not available here: only the
// members that the service calls. Alvedor.bnNETServiceBasics hands them on to NLog.
using System;

namespace ALVEDOR.Logging
{
    public interface ILogger
    {
        void LogTrace(string message);
        void LogDebug(string message);
        void LogInfo(string message);
        void LogWarning(string message, params object[] args);
        void LogError(Exception exception, string message);
    }
}
