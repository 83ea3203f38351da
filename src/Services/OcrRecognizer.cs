/*
 * Extracts text from one file through ArchivLuceneAdapterWrapper and returns it with a success
 * flag. Skipped cases return success with empty text. Recognition failures and exceptions return
 * failure with empty text, so the caller always receives a usable string.
 */
using System;
using System.IO;
using ALVEDOR.Logging;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Wrapper.Archiv;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Services
{
    internal class OcrRecognizer : IDisposable
    {
        private readonly ILogger _logger;
        private ArchivLuceneAdapterWrapper? _archivLuceneAdapter;
        private ArchivSrvSettingsWrapper? _archivSrvSettingsWrapper;

        public OcrRecognizer(ILogger logger, ArchivLuceneAdapterWrapper archivLuceneAdapter,
            ArchivSrvSettingsWrapper archivSrvSettingsWrapper)
        {
            _logger = logger;
            _archivLuceneAdapter = archivLuceneAdapter;
            _archivSrvSettingsWrapper = archivSrvSettingsWrapper;
        }

        /// <summary>
        /// Both wrappers must still be present: after Dispose sets them to null, a call fails at
        /// the null-forgiving dereferences.
        /// </summary>
        public (bool success, string recognizedText) Analyze(string ocrRecognizedFile)
        {
            _logger.LogTrace("OcrRecognizer.Analyze(" + ocrRecognizedFile + ")");
            if (!_archivSrvSettingsWrapper!.GetOcrRecognitionEnabled())
            {
                _logger.LogWarning("OCR-Erkennung ist deaktiviert. Einstellungen im Hauptsystem prüfen.");
                // Disabled OCR counts as success, so the caller stores empty text instead of
                // treating the file as an error.
                return (true, string.Empty);
            }
            var fileInfo = new FileInfo(ocrRecognizedFile);
            // Extension includes the dot and keeps its case; for example "page.TIF" gives ".TIF",
            // which the case-insensitive checks below still match.
            var fileExtension = fileInfo.Extension;
            var recognizedText = string.Empty;
            var hint = string.Empty;
            if (string.IsNullOrEmpty(fileExtension))
            {
                _logger.LogDebug("OCR-Erkennung wird für \"" + fileInfo.Name + "\" übersprungen (keine Dateiendung).");
                return (true, recognizedText);
            }
            if (string.Equals(fileExtension, ".tif", StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(fileExtension, ".tiff", StringComparison.CurrentCultureIgnoreCase))
            {
                _logger.LogDebug("OCR-Erkennung wird für \"" + fileInfo.Name + "\" übersprungen (tif-Datei).");
                return (true, recognizedText);
            }
            try
            {
                // recognizedText and hint are filled by reference, and hint is used only to
                // explain a false result in the log.
                var success = _archivLuceneAdapter!.GetOcrTextForFile(ocrRecognizedFile, fileExtension, ref recognizedText,
                    ref hint);
                if (!success)
                {
                    _logger.LogWarning("Ergebnis der Ocr-Erkennung für \"" + fileInfo.Name + "\": " + hint);
                    return (false, string.Empty);
                }
                _logger.LogDebug(
                    $"Ergebnis der Ocr-Erkennung für \"{fileInfo.Name}\": {!string.IsNullOrEmpty(recognizedText)}");
                return (success, recognizedText);
            }
            catch (Exception e)
            {
                // Exceptions are logged together with any inner exception and turned into a
                // failure result, so one bad file does not stop the caller's loop.
                _logger.LogError(e, "Ergebnis der Ocr-Erkennung für \"" + fileInfo.Name + "\": " + e.Message);
                if (e.InnerException != null)
                    _logger.LogError(e.InnerException, "Innerexception: " + e.InnerException.Message);
                return (false, string.Empty);
            }
        }

        public void Dispose()
        {
            _logger.LogTrace("OcrRecognizer.Dispose()");
            // Fields are set to null after disposing, so a second Dispose call does nothing.
            _archivLuceneAdapter?.Dispose();
            _archivLuceneAdapter = null;
            _archivSrvSettingsWrapper?.Dispose();
            _archivSrvSettingsWrapper = null;
        }
    }
}
