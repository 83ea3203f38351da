/*
 * Hands a PDF to an external OCR step that works through folders. The file is moved into the scan
 * directory, and the method blocks until a file of the same name appears in the result or error
 * directory, or an hour passes. Non-PDF files, files without an extension and an empty scan
 * directory skip the step and return the input path unchanged.
 */
using System;
using System.IO;
using ALVEDOR.Logging;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Infrastructure;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Services
{
    internal class KeilOcrAnalyzer
    {
        /// <summary>
        /// Upper bound for one wait in AnalyzePdfDocument; the elapsed time is checked every 250
        /// ms.
        /// </summary>
        private static readonly TimeSpan KeilTimeOut = TimeSpan.FromMinutes(60);
        private readonly ILogger _logger;
        private readonly ImportSettings _settings;

        public KeilOcrAnalyzer(ILogger logger, ImportSettings settings)
        {
            _logger = logger;
            _settings = settings;
        }

        public string AnalyzePdfDocument(string filename)
        {
            _logger.LogTrace("KeilOcrAnalyzer.AnalyzePdfDocument(" + filename + ")");
            if (string.IsNullOrEmpty(_settings.OcrScanDirectory))
            {
                _logger.LogInfo("Schritt \"Keil-Wandlung\" wird übersprungen (Kein Scan-Verzeichnis definiert).");
                return filename;
            }
            var fileInfo = new FileInfo(filename);
            if (string.IsNullOrEmpty(fileInfo.Extension))
            {
                _logger.LogInfo("Schritt \"Keil-Wandlung\" für " + fileInfo.Name +
                                " übersprungen (keine Dateiendung).");
                return filename;
            }
            if (!string.Equals(fileInfo.Extension, ".pdf", StringComparison.CurrentCultureIgnoreCase))
            {
                _logger.LogInfo("Schritt \"Keil-Wandlung\" für " + fileInfo.Name +
                                " übersprungen (kein pdf-Dateiformat).");
                return filename;
            }
            // Both watchers exist and are subscribed before the file is moved, so a reply that is
            // written right after the move is still caught.
            using var errorWatcher = new FileSystemWatcher(_settings.OcrErrorDirectory);
            using var resultWatcher = new FileSystemWatcher(_settings.OcrResultDirectory);
            var done = false;
            var newFileName = string.Empty;
            errorWatcher.EnableRaisingEvents = true;
            resultWatcher.EnableRaisingEvents = true;
            _logger.LogDebug("Filesystem-Watcher for  " + fileInfo.Name + " ist initialisiert.");
            errorWatcher.Created += ActionAfterWork;
            resultWatcher.Created += ActionAfterWork;
            _logger.LogDebug("Kopiere \"" + fileInfo.Name + "\" in das In-Verzeichnis von Keil-OCR.");
            // Plain concatenation, so OcrScanDirectory must end with a separator: "scan\" plus
            // "a.pdf" gives "scan\a.pdf", while "scan" would give "scana.pdf".
            var targetFile = _settings.OcrScanDirectory + fileInfo.Name;
            // An older file with the same name in the scan directory is removed first, since
            // MoveTo throws when the target already exists.
            if (File.Exists(targetFile))
                File.Delete(targetFile);
            _logger.LogDebug("Warte auf Rückmeldung von Keil-OCR.");
            var start = DateTime.Now;
            fileInfo.MoveTo(targetFile);
            while (!done)
            {
                System.Threading.Thread.Sleep(250);
                if (DateTime.Now - start > KeilTimeOut)
                {
                    newFileName = filename;
                    _logger.LogWarning("Keil-OCR lieferte kein Ergebnis. Datei \"" + filename + "\" wird übersprungen.");
                    // After a timeout the scan directory is cleared on this ImportSettings
                    // instance, so later calls with the same settings return their input without
                    // waiting again.
                    _settings.OcrScanDirectory = string.Empty;
                    done = true;
                }
            }
            errorWatcher.Created -= ActionAfterWork;
            resultWatcher.Created -= ActionAfterWork;
            return newFileName;

            void ActionAfterWork(object sender, FileSystemEventArgs args)
            {
                _logger.LogTrace(nameof(KeilOcrAnalyzer) + "." + nameof(ActionAfterWork) + $"({sender}, {args})");
                var fi = new FileInfo(args.FullPath);
                // Only a file whose name matches the input name exactly (ordinal, case-sensitive)
                // ends the wait. Its full path in the result or error directory becomes the return
                // value.
                if (!string.Equals(fi.Name, fileInfo.Name)) return;
                var watcher = (FileSystemWatcher)sender;
                done = true;
                newFileName = args.FullPath;
                _logger.LogDebug("Datei von Keil-Analyzer zurückgemeldet: " + watcher.Path + ".");
            }
        }
    }
}
