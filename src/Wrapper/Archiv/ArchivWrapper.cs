/*
 * Loads bnNetArchivSrv.dll and creates a clsbnNETArchivSrv instance and an ArchivItemsExtractor
 * instance by type name. The construction also initializes the server object with the BnWin
 * directory, the login info, the own-Grunddaten flag and "extern". Extraction then calls the
 * extractor with that server object, so Init has to succeed first. Dispose forwards to the server
 * object's own Dispose through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Alvedor.bnNETServiceBasics.Logging.Contracts;
using Alvedor.bnNETServiceBasics.Wrapper.BaseClasses;
using Alvedor.bnNETServiceBasics.Wrapper.Basics;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings;
using ALVEDOR.Logging;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Wrapper.Archiv
{
   internal class ArchivWrapper : BnWinWrapper
   {
      private readonly ILogger _logger;
      private readonly Type _typeArchivSrv;
      private readonly Type _typeArchivExtractor;
      private object _archivSrv;
      private readonly object _archivExtractor;

      public ArchivWrapper(
         ILogger logger, 
         ImportSettings settings, 
         BasicsWrapper basicsWrapper,
         IServiceBasicsLogger serviceBasicsLogger
         ) 
         : base(serviceBasicsLogger)
      {
         _logger = logger;
         _logger.LogTrace($"{nameof(ArchivWrapper)}.Ctor({logger}, {settings})");

         Assembly archivSrvAssembly = Assembly.LoadFrom(this.BnwinlocalPath + @"bin\bnNetArchivSrv.dll");
         _typeArchivSrv = archivSrvAssembly.GetType("ALVEDOR.Archiv.bnNETArchivSrv.clsbnNETArchivSrv");
         _typeArchivExtractor = archivSrvAssembly.GetType("ALVEDOR.Archiv.bnNETArchivSrv.ArchivItemsExtractor");

         _archivSrv = archivSrvAssembly.CreateInstance("ALVEDOR.Archiv.bnNETArchivSrv.clsbnNETArchivSrv");
         _archivExtractor = archivSrvAssembly.CreateInstance("ALVEDOR.Archiv.bnNETArchivSrv.ArchivItemsExtractor");

         // This is switched on before Init, so it is already in effect while the library
         // initializes.
         basicsWrapper.SetClsBnNETErrorLogGlobalSilentErrorAndExceptionRethrowMode(true);

         // Init is looked up as (string, string, bool, ref string). The last argument is passed as
         // "extern", and any value written back to it is ignored.
         var parameterTypes = new[] { typeof(string), typeof(string), typeof(bool), typeof(string).MakeByRefType() };
         MethodInfo initMethod = _typeArchivSrv.GetMethod("Init", parameterTypes);
         var parameters = new object[] { settings.BnWinDirectory, settings.LoginInfo, settings.BnWinEigeneGrunddaten, "extern" };
         // A null result means Init was not found, and construction fails. A false result only
         // logs a warning, and the wrapper is still created.
         object result = initMethod?.Invoke(_archivSrv, parameters);
         if (result == null)
            throw new InvalidOperationException("bnNetArchivSrv.dll konnte nicht initialisiert werden.");
         if (!(bool)result)
         {
            logger.LogWarning($@"bnNetArchivSrv.dll wurde initialisiert aber dieser meldet ""false"".");
         }
         else
            _logger.LogDebug("bnNetArchivSrv.dll geladen und initialisiert.");
      }

      public IEnumerable<string> ExtractFilesToTempDirectoryByArchivRevisionId(int revisionId)
      {
         _logger.LogTrace($"{nameof(ArchivWrapper)}.{nameof(ExtractFilesToTempDirectoryByArchivRevisionId)}({revisionId})");
         // The method must take (clsbnNETArchivSrv, int). It is looked up again on every call.
         MethodInfo extractMethod = _typeArchivExtractor.GetMethod("ExtractFilesToTempDirectoryByArchivRevisionId", new[] { _typeArchivSrv, typeof(int) });
         if (extractMethod == null)
            throw new InvalidOperationException($"Die Funktion \"{nameof(ExtractFilesToTempDirectoryByArchivRevisionId)}\" wurde nicht im Typ \"ALVEDOR.Archiv.bnNETArchivSrv.ArchivItemsExtractor\" gefunden.\n\rAktualisieren Sie das Hauptprogam!");
         var parameters = new object[] { _archivSrv, revisionId };
         try
         {
            // Exceptions from the invoked method arrive wrapped in TargetInvocationException, and
            // a failed cast to List<string> also lands in the catch. Both are logged, and the
            // caller gets an empty sequence instead of an exception.
            object result = extractMethod.Invoke(_archivExtractor, parameters);
            return (List<string>)result;
         }
         catch (Exception ex)
         {
            _logger.LogError(ex, $"Fehler beim Extrahieren der Datei(en) zu \"{revisionId}\": {ex.Message}");
         }

         return Array.Empty<string>();
      }

      public override void Dispose()
      {
         _logger.LogTrace($"{nameof(ArchivWrapper)}.Dispose()");
         // After the first call _archivSrv is null, so later calls skip the invoke.
         MethodInfo disposeMethod = _typeArchivSrv.GetMethod("Dispose");
         if (_archivSrv != null)
            disposeMethod?.Invoke(_archivSrv, null);
         _archivSrv = null;
      }
   }
}
