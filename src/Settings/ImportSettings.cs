/*
 * Reads the import configuration from appSettings once, during construction. BnWinDirectory and
 * BnWinBenutzer are required and throw ArgumentException when missing. The optional OCR
 * directories keep whatever value was read. All directory values that are present get a trailing
 * backslash, so callers can append file names directly.
 */
using System;
using System.Configuration;
using ALVEDOR.Logging;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings
{
   internal class ImportSettings
   {
      private readonly ILogger _logger;

      public ImportSettings(ILogger logger)
      {
         _logger = logger;
         Initialize();
      }

      public bool BnWinEigeneGrunddaten { get; private set; }
      public string BnWinDirectory { get; private set; }
      /// <summary>
      /// Unlike the other properties, this one has a public setter, so it can be overwritten after
      /// Initialize.
      /// </summary>
      public string OcrScanDirectory { get; set; }
      public string OcrErrorDirectory { get; private set; }
      public string OcrResultDirectory { get; private set; }
      /// <summary>
      /// For example, Mandant "M1" and Benutzer "ADMIN" give "M1\tADMIN". With no Mandant the
      /// result is just "ADMIN".
      /// </summary>
      public string LoginInfo => string.IsNullOrEmpty(BnWinMandant)
         ? BnWinBenutzer
         : BnWinMandant + "\t" + BnWinBenutzer;

      private string BnWinBenutzer { get; set; }
      private string BnWinMandant { get; set; }

      private void Initialize()
      {
         _logger.LogTrace("ImportSettings.Initialize()");
         BnWinDirectory = ConfigurationManager.AppSettings["BnWinDirectory"];
         if (string.IsNullOrEmpty(BnWinDirectory)) throw new ArgumentException("BnWinDirectory not set.");
         // For example, "C:\BnWin" becomes "C:\BnWin\".
         if (!BnWinDirectory.EndsWith("\\")) BnWinDirectory += "\\";

         OcrScanDirectory = ConfigurationManager.AppSettings["OcrScanDirectory"];
         // A missing key leaves the value null, and no separator is added to it.
         if (!string.IsNullOrEmpty(OcrScanDirectory) && !OcrScanDirectory.EndsWith("\\")) OcrScanDirectory += "\\";

         OcrResultDirectory = ConfigurationManager.AppSettings["OcrResultDirectory"];
         if (!string.IsNullOrEmpty(OcrResultDirectory) && !OcrResultDirectory.EndsWith("\\")) OcrResultDirectory += "\\";

         OcrErrorDirectory = ConfigurationManager.AppSettings["OcrErrorDirectory"];
         if (!string.IsNullOrEmpty(OcrErrorDirectory) && !OcrErrorDirectory.EndsWith("\\")) OcrErrorDirectory += "\\";

         // The value is uppercased. A missing key yields null through the null-conditional
         // operator, and the next line then throws.
         BnWinBenutzer = ConfigurationManager.AppSettings["BnWinBenutzer"]?.ToUpper();
         if (string.IsNullOrEmpty(BnWinBenutzer)) throw new ArgumentException("BnWinBenutzer not set.");
         BnWinMandant = ConfigurationManager.AppSettings["BnWinMandant"];

         // A missing or unparsable value leaves the flag at its default, false.
         if (bool.TryParse(ConfigurationManager.AppSettings["BnWinEigeneGrunddaten"], out bool bBnWinEigeneGrunddaten))
            BnWinEigeneGrunddaten = bBnWinEigeneGrunddaten;
      }
   }
}
