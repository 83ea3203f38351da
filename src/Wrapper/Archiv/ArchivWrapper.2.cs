using System;
using System.Collections.Generic;
using System.Reflection;
using ALVEDOR.Logging.Contracts;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings;
using Alvedor.bnNETServiceBasics.Wrapper.BaseClasses;
using Alvedor.bnNETServiceBasics.Wrapper.Basics;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Wrapper.Archiv
{
    /// <summary>
    /// Wraps clsbnNETArchivSrv and ArchivItemsExtractor, which are created by reflection and
    /// initialised once in the constructor.
    /// </summary>
    class ArchivWrapper : BnWinWrapper
    {
        private readonly Type _typeArchivSrv;
        private readonly Type _typeArchivExtractor;

        private object _archivSrv;
        private readonly  object _archivExtractor;

        public ArchivWrapper(ALVEDOR.Logging.ILogger logger, ImportSettings settings, BasicsWrapper basicsWrapper) : base(logger)
        {
            Logger.LogTrace($"{nameof(ArchivWrapper)}.Ctor({logger}, {settings})");

            var typeArchivSrv = Assembly.LoadFrom(BnwinlocalPath + "bin\\bnNetArchivSrv.dll");
            _typeArchivSrv = typeArchivSrv.GetType("ALVEDOR.Archiv.bnNETArchivSrv.clsbnNETArchivSrv");
            _typeArchivExtractor = typeArchivSrv.GetType("ALVEDOR.Archiv.bnNETArchivSrv.ArchivItemsExtractor");

            _archivSrv = typeArchivSrv.CreateInstance("ALVEDOR.Archiv.bnNETArchivSrv.clsbnNETArchivSrv");
            _archivExtractor = typeArchivSrv.CreateInstance("ALVEDOR.Archiv.bnNETArchivSrv.ArchivItemsExtractor");

            // Switches the basics error log into silent error and rethrow mode before Init runs.
            basicsWrapper.SetClsBnNETErrorLogGlobalSilentErrorAndExceptionRethrowMode(true);
            var methodInit = _typeArchivSrv.GetMethod("Init", new[] { typeof(string), typeof(string), typeof(bool), typeof(string).MakeByRefType() });
            var parameters = new object[] { settings.BnWinDirectory, settings.LoginInfo, settings.BnWinEigeneGrunddaten, "extern" };
            // A missing Init method yields null and throws. A false result from Init is only
            // logged, and the wrapper is still used.
            var initResult = methodInit?.Invoke(_archivSrv, parameters);
            if (initResult == null)
                throw new InvalidOperationException("bnNetArchivSrv.dll konnte nicht initialisiert werden.");
            if((bool)initResult == false)
            {
                logger.LogWarning($"bnNetArchivSrv.dll wurde initialisiert aber dieser meldet \"false\".");
            }
            else
                Logger.LogDebug($"bnNetArchivSrv.dll geladen und initialisiert.");
        }

        /// <summary>
        /// Returns the file names the extractor wrote to the temp directory. Any extraction error
        /// is logged and gives an empty list, so callers never see the exception.
        /// </summary>
        public IEnumerable<string> ExtractFilesToTempDirectoryByArchivRevisionId(int revisionId)
        {
            Logger.LogTrace($"{nameof(ArchivWrapper)}.{nameof(ExtractFilesToTempDirectoryByArchivRevisionId)}({revisionId})");

            var method = _typeArchivExtractor.GetMethod("ExtractFilesToTempDirectoryByArchivRevisionId", new[] { _typeArchivSrv, typeof(int) });
            // A missing method throws instead of returning empty, because it means the installed
            // main program does not provide it.
            if(method == null)
                throw new InvalidOperationException($"Die Funktion \"ExtractFilesToTempDirectoryByArchivRevisionId\" wurde nicht im Typ \"ALVEDOR.Archiv.bnNETArchivSrv.ArchivItemsExtractor\" gefunden.\n\rAktualisieren Sie das Hauptprogam!");

            var parameters = new object[] { _archivSrv, revisionId };

            try
            {
                var fileNamesObj = method.Invoke(_archivExtractor, parameters);
                var fileNames = (List<string>)fileNamesObj;
                return fileNames;
            }
            catch(Exception e)
            {
                Logger.LogError(e, $"Fehler beim Extrahieren der Datei(en) zu \"{revisionId}\": {e.Message}");
                return Array.Empty<string>();
            }
        }

        public override void Dispose()
        {
            Logger.LogTrace("ArchivWrapper.Dispose()");

            var method = _typeArchivSrv.GetMethod("Dispose");
            // Setting the reference to null after the call keeps a second Dispose from calling
            // into the archive server again.
            if (_archivSrv != null)
                method?.Invoke(_archivSrv, null);
            _archivSrv = null;
        }
    }
}
