// Stand-in for the connection-string service of the maker's library Alvedor.bnNETServiceBasics,
// which is not available here.
using ALVEDOR.Logging;

namespace Alvedor.bnNETServiceBasics.Service
{
    public class SqlConnectionService
    {
        private readonly ILogger _logger;

        public SqlConnectionService(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The installation keeps a connection string as "SQL;" followed by the ADO.NET connection string.
        /// </summary>
        public string GetConnnectionstring(string installationConnectionString)
        {
            _logger.LogTrace($"SqlConnectionService.GetConnnectionstring({installationConnectionString})");
            return installationConnectionString.Substring(installationConnectionString.IndexOf(';') + 1);
        }
    }
}
