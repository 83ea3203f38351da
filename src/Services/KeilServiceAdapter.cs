/*
 * Decides whether the external OCR step can be used. The Windows service named BarcodeOCR must be
 * running, and both the scan and result directories from ImportSettings must be set and must
 * exist.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using ALVEDOR.Logging;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Services
{
    internal class KeilServiceAdapter
    {
        private readonly ILogger _logger;
        private readonly ImportSettings _settings;

        public KeilServiceAdapter(ILogger logger, ImportSettings settings)
        {
            _logger = logger;
            _settings = settings;
        }

        public bool CheckInstalledService()
        {
            _logger.LogTrace("KeilServiceAdapter.CheckInstalledService()");
            try
            {
                // The && stops early, so the directories are only checked when the service is
                // running. Any exception, for example from reading the service status, yields
                // false after a warning.
                return GetSvcInstalled() && GetPrepairedDirectories();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e.Message);
                return false;
            }
        }

        private bool GetPrepairedDirectories()
        {
            _logger.LogTrace("KeilServiceAdapter.GetPrepairedDirectories()");
            var isPrepaired = !string.IsNullOrEmpty(_settings.OcrScanDirectory) &&
                              !string.IsNullOrEmpty(_settings.OcrResultDirectory) &&
                              Directory.Exists(_settings.OcrScanDirectory) &&
                              Directory.Exists(_settings.OcrResultDirectory);
            _logger.LogDebug($"Prüfung der OCR-Verzeichnisse: {isPrepaired}");
            return isPrepaired;
        }

        private bool GetSvcInstalled()
        {
            _logger.LogTrace("KeilServiceAdapter.GetSvcInstalled()");
            var svcs = ServiceController.GetServices();
            var svc = svcs.FirstOrDefault(service => service.ServiceName == "BarcodeOCR");
            bool isInstalled;
            try
            {
                // False both when no such service is installed (svc is null) and when it is in any
                // state other than Running, such as Stopped or Paused.
                isInstalled = svc is { Status: ServiceControllerStatus.Running };
            }
            finally
            {
                // Every ServiceController returned by GetServices is disposed here, including the
                // one checked, even when reading its status throws.
                foreach (var service in svcs)
                    service.Dispose();
            }
            _logger.LogDebug($"Prüfung des Dienstes \"BarcodeOCR\": {isInstalled}");
            return isInstalled;
        }
    }
}
