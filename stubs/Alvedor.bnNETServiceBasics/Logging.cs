// Stand-in for the logging part of the maker's library Alvedor.bnNETServiceBasics, which is not
// available here: the log calls are handed on to NLog under the service's name.
using System;
using NLog;

namespace Alvedor.bnNETServiceBasics.Logging.Contracts
{
    public interface IServiceBasicsLogger : ALVEDOR.Logging.ILogger
    {
    }

    public class ServiceBasicsLogger : IServiceBasicsLogger
    {
        private readonly Logger _logger;

        public ServiceBasicsLogger(string name)
        {
            _logger = LogManager.GetLogger(name);
        }

        public void LogTrace(string message) => _logger.Trace(message);

        public void LogDebug(string message) => _logger.Debug(message);

        public void LogInfo(string message) => _logger.Info(message);

        // With arguments the message is an NLog message template; without, NLog writes it as it is.
        public void LogWarning(string message, params object[] args) => _logger.Warn(message, args);

        public void LogError(Exception exception, string message) => _logger.Error(exception, message);
    }
}
