using System;
using System.Configuration;
using ALVEDOR.Logging.Contracts;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings
{
    /// <summary>
    /// Reads the import settings from app.config once, in the constructor. Missing required keys
    /// throw while the object is being resolved.
    /// </summary>
    class ImportSettings
    {
        private readonly ALVEDOR.Logging.ILogger _logger;

        public ImportSettings(ALVEDOR.Logging.ILogger logger)
        {
            _logger = logger;
            Initialize();
        }

        public bool BnWinEigeneGrunddaten { get; private set; }

        public string BnWinDirectory { get; private set; }
        

        public string OcrScanDirectory { get; set; }

        public string OcrErrorDirectory { get; private set; }

        public string OcrResultDirectory { get; private set; }

        /// <summary>
        /// For example, mandant "M1" and user "ADMIN" give "M1\tADMIN". Without a mandant, only the
        /// user is used.
        /// </summary>
        public string LoginInfo => string.IsNullOrEmpty(BnWinMandant) ? BnWinBenutzer : BnWinMandant + "\t" + BnWinBenutzer;

        private string BnWinBenutzer { get; set; }

        private string BnWinMandant { get; set; }

        private void Initialize()
        {
            _logger.LogTrace($"ImportSettings.Initialize()");

            BnWinDirectory = ConfigurationManager.AppSettings["BnWinDirectory"];
            if (string.IsNullOrEmpty(BnWinDirectory))
                throw new ArgumentException("BnWinDirectory not set.");
            // The directories get a trailing backslash so paths can be built by plain
            // concatenation.
            if (!BnWinDirectory.EndsWith("\\"))
                BnWinDirectory += "\\";

            OcrScanDirectory = ConfigurationManager.AppSettings["OcrScanDirectory"];
            if (!string.IsNullOrEmpty(OcrScanDirectory) && !OcrScanDirectory.EndsWith("\\"))
                OcrScanDirectory += "\\";
            OcrResultDirectory = ConfigurationManager.AppSettings["OcrResultDirectory"];
            if (!string.IsNullOrEmpty(OcrResultDirectory) && !OcrResultDirectory.EndsWith("\\"))
                OcrResultDirectory += "\\";
            OcrErrorDirectory = ConfigurationManager.AppSettings["OcrErrorDirectory"];
            if (!string.IsNullOrEmpty(OcrErrorDirectory) && !OcrErrorDirectory.EndsWith("\\"))
                OcrErrorDirectory += "\\";
            
            // The user name is uppercased. An empty value throws.
            BnWinBenutzer = ConfigurationManager.AppSettings["BnWinBenutzer"]?.ToUpper();
            if (string.IsNullOrEmpty(BnWinBenutzer))
                throw new ArgumentException("BnWinBenutzer not set.");

            BnWinMandant = ConfigurationManager.AppSettings["BnWinMandant"];
            // A missing or unparsable value gives false.
            bool.TryParse(ConfigurationManager.AppSettings["BnWinEigeneGrunddaten"], out var grunddaten);
            BnWinEigeneGrunddaten = grunddaten;
        }
    }
}
