using ALVEDOR.Logging.Contracts;
using System.Configuration;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings
{
    /// <summary>
    /// Service name, description and display name, read from app.config. A missing key leaves the
    /// value null.
    /// </summary>
    class ServiceSettings
    {
        private readonly ALVEDOR.Logging.ILogger _logger;

        public ServiceSettings(ALVEDOR.Logging.ILogger logger)
        {
            _logger = logger;
            Initialize();
        }

        private void Initialize()
        {
            _logger.LogTrace($"ServiceSettings.Initialize()");

            if (string.IsNullOrEmpty(ServiceName))
                ServiceName = ConfigurationManager.AppSettings["ServiceName"];

            if (string.IsNullOrEmpty(ServiceDescription))
                ServiceDescription = ConfigurationManager.AppSettings["ServiceDescription"];

            if (string.IsNullOrEmpty(ServiceDisplayName))
                ServiceDisplayName = ConfigurationManager.AppSettings["ServiceDisplayName"];
        }


        public string ServiceName { get; private set; }

        public string ServiceDescription { get; private set; }

        public string ServiceDisplayName { get; private set; }
    }
}
