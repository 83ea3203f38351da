/*
 * Reads the Windows service name, description and display name from appSettings during
 * construction. Program passes them to Topshelf. A missing key leaves the matching property null.
 */
using System.Configuration;
using ALVEDOR.Logging;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings
{
   internal class ServiceSettings
   {
      private readonly ILogger _logger;

      public ServiceSettings(ILogger logger)
      {
         _logger = logger;
         Initialize();
      }

      private void Initialize()
      {
         _logger.LogTrace("ServiceSettings.Initialize()");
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
