/*
 * Runs one OCR pass over all archives loaded by ArchivDatabaseAdapter. The related revisions of
 * each usable archive are extracted to files, optionally sent through KeilOcrAnalyzer and read by
 * OcrRecognizer, and the text is written back per revision. Archives share state across the pass:
 * once an active archive has handled a revision, later inactive archives are skipped.
 * InaktivesArchivVerarbeitet reports to OcrJob whether an inactive archive was handled without
 * that.
 */
using System;
using System.IO;
using System.Linq;
using ALVEDOR.Logging;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Dtos;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Wrapper.Archiv;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Services
{
    internal class TextErkennungService : IDisposable
    {
        private readonly ILogger _logger;
        private readonly KeilServiceAdapter _keilServiceAdapter;
        private ArchivDatabaseAdapter? _archivDatabaseAdapter;
        private ArchivWrapper? _archivWrapper;
        private readonly KeilOcrAnalyzer _keilOcrAnalyzer;
        private OcrRecognizer? _ocrRecognizer;
        /// <summary>
        /// Set once at the start of each VerarbeiteArchive call and read by VerarbeiteDatei for
        /// every file in that pass.
        /// </summary>
        private bool _serviceIsInstalled;
        /// <summary>
        /// Set only when an active archive yields at least one related revision. Nothing in this
        /// class resets it, so it lasts as long as the instance.
        /// </summary>
        private bool _aktivesArchivVerarbeitet;

        public TextErkennungService(ILogger logger, KeilServiceAdapter keilServiceAdapter,
            ArchivDatabaseAdapter archivDatabaseAdapter, ArchivWrapper archivWrapper,
            KeilOcrAnalyzer keilOcrAnalyzer, OcrRecognizer ocrRecognizer)
        {
            _logger = logger;
            _keilServiceAdapter = keilServiceAdapter;
            _archivDatabaseAdapter = archivDatabaseAdapter;
            _archivWrapper = archivWrapper;
            _keilOcrAnalyzer = keilOcrAnalyzer;
            _ocrRecognizer = ocrRecognizer;
        }

        public bool InaktivesArchivVerarbeitet { get; private set; }

        public void VerarbeiteArchive()
        {
            _logger.LogTrace(nameof(TextErkennungService) + "." + nameof(VerarbeiteArchive) + "()");

            _serviceIsInstalled = _keilServiceAdapter.CheckInstalledService();
            _logger.LogInfo(_serviceIsInstalled
                ? "Keil-OCR-Dienst ist verfügbar."
                : "Keil-OCR-Dienst ist deaktiviert oder nicht verfügbar.");

            var archiveToVerify = _archivDatabaseAdapter!.LoadArchive();
            foreach (var dtoArchiv in archiveToVerify)
                VerarbeiteArchiv(dtoArchiv);
        }



        private void VerarbeiteArchiv(DtoArchiv dtoArchiv)
        {
            _logger.LogTrace($"{nameof(TextErkennungService)}.{nameof(VerarbeiteArchiv)}({dtoArchiv})");
            _logger.LogInfo($"Archiv {dtoArchiv.Id} \"{dtoArchiv.Name}\" wird analysiert:");
            if (dtoArchiv.Typ == ArchivTyp.Access)
            {
                _logger.LogInfo("Archiv wird übersprungen (Access bzw. Dateibasiert).");
                return;
            }
            switch (dtoArchiv.Attribut)
            {
                case ArchivAttribut.Getrennt:
                    _logger.LogInfo("Archiv wird übersprungen (getrennt).");
                    return;
                case ArchivAttribut.Geloescht:
                    _logger.LogInfo("Archiv wird übersprungen (gelöscht).");
                    return;
                case ArchivAttribut.Aktiv:
                    _logger.LogInfo("Aktives Archiv wird verarbeitet.");
                    break;
                case ArchivAttribut.Inaktiv:
                    if (_aktivesArchivVerarbeitet)
                    {
                        _logger.LogInfo(
                            "Inaktives Archiv wird NICHT verarbeitet: es wurde bereits in diesem Job ein aktives Archiv angesprochen.");
                        return;
                    }
                    _logger.LogInfo("Inaktives Archiv wird verarbeitet.");
                    break;
                default:
                    // An attribute value not listed above aborts the whole pass. The exception
                    // reaches OcrJob.Execute, which logs it and returns a faulted task.
                    throw new ArgumentOutOfRangeException();
            }
            var relations = _archivDatabaseAdapter!.EnumerateRelatedFiles(dtoArchiv);
            foreach (var (archivBlobId, revisionId) in relations)
            {
                if (dtoArchiv.Attribut == ArchivAttribut.Aktiv)
                    _aktivesArchivVerarbeitet = true;
                VerarbeiteRevision(dtoArchiv, archivBlobId, revisionId);
                // Updated after each revision. With archives in the order [Inaktiv with 2
                // revisions, Aktiv with 0], the property becomes true and OcrJobFactory exits the
                // process. With [Aktiv with 1, Inaktiv], the inactive archive is skipped and the
                // property stays false. An archive with no related revisions never changes it.
                InaktivesArchivVerarbeitet = !_aktivesArchivVerarbeitet;
            }
        }

        private void VerarbeiteRevision(DtoArchiv dtoArchiv, int archivBlobId, int revisionId)
        {
            _logger.LogTrace($"{nameof(TextErkennungService)}.{nameof(VerarbeiteRevision)}({dtoArchiv}, {archivBlobId}, {revisionId})");
            _logger.LogInfo($"Entpacke Revisionsid: \"{revisionId}\" aus Archiv");
            var files = _archivWrapper!.ExtractFilesToTempDirectoryByArchivRevisionId(revisionId).ToList();
            // A revision that yields no files still gets an update, with empty text.
            if (!files.Any())
            {
                _archivDatabaseAdapter!.UpdateRevision(dtoArchiv, archivBlobId, string.Empty);
                return;
            }
            foreach (var file in files)
            {
               VerarbeiteDatei(dtoArchiv, archivBlobId, file);
            }
        }
        private void VerarbeiteDatei(DtoArchiv dtoArchiv, int archivBlobId, string file)
        {
            _logger.LogTrace($"{nameof(TextErkennungService)}.{nameof(VerarbeiteDatei)}({dtoArchiv}, {archivBlobId}, {file})");
            var fileName = new FileInfo(file).Name;
            _logger.LogInfo("Verareite " + fileName);
            // When the external step is in use, a PDF is replaced by the path AnalyzePdfDocument
            // returns; other files pass through unchanged.
            var file2Process = _serviceIsInstalled ? _keilOcrAnalyzer.AnalyzePdfDocument(file) : file;
            var (success, recognizedText) = _ocrRecognizer!.Analyze(file2Process);
            // A failed recognition is stored as empty text. UpdateRevision runs once per file,
            // with the same archivBlobId for every file of one revision.
            _archivDatabaseAdapter!.UpdateRevision(dtoArchiv, archivBlobId, !success ? string.Empty : recognizedText);
            // Deletion runs only when the external step is in use, and it removes whichever path
            // was analysed, whether the returned file or the input itself.
            if (_serviceIsInstalled)
                CleanupFile(file2Process);
        }

        private void CleanupFile(string filename)
        {
            _logger.LogTrace($"{nameof(TextErkennungService)}.{nameof(CleanupFile)}({filename})");
            try
            {
                File.Delete(filename);
            }
            catch (Exception e)
            {
                // Delete failures are only logged, so cleanup never stops the pass.
                _logger.LogWarning("Datei {filename} konnte nicht gelöscht werden: {message}", filename, e.Message);
            }
        }

        public void Dispose()
        {
            _logger.LogTrace($"{nameof(TextErkennungService)}.{nameof(Dispose)}()");
            // Disposes the owned wrappers and sets them to null; KeilServiceAdapter and
            // KeilOcrAnalyzer are not disposable and are left alone.
            _archivWrapper?.Dispose();
            _archivWrapper = null;
            _archivDatabaseAdapter?.Dispose();
            _archivDatabaseAdapter = null;
            _ocrRecognizer?.Dispose();
            _ocrRecognizer = null;
        }
    }
}
