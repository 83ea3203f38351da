/*
 * Decides whether full-text OCR is turned on in the archive settings. It reads the serialized
 * settings from the GrdFelde row 'bnNetArchiv' in the Grunddaten SQL database. It then
 * deserializes them with the clsSettings type loaded from bnNetArchivSrv.dll and reads that type's
 * VolltextOCR field. The answer is cached for the lifetime of the instance, so later changes to
 * the settings are not seen.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Alvedor.bnNETServiceBasics.Logging.Contracts;
using Alvedor.bnNETServiceBasics.Wrapper.BaseClasses;
using Alvedor.bnNETServiceBasics.Wrapper.Basics;
using Alvedor.bnNETServiceBasics.Wrapper.Basics.Enums;
using ALVEDOR.Logging;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Services;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Wrapper.Archiv
{
   internal class ArchivSrvSettingsWrapper : BnWinWrapper
   {
      private readonly ILogger _logger;
      private readonly SqlConnectionService _sqlConnectionService;
      private readonly BasicsWrapper _basicsWrapper;
      private readonly Type _typeSettings;
      /// <summary>
      /// This is null until the first check, then holds the cached answer.
      /// </summary>
      private bool? _ocrEnabled;

      public ArchivSrvSettingsWrapper(ILogger logger, SqlConnectionService sqlConnectionService, BasicsWrapper basicsWrapper, IServiceBasicsLogger serviceBasicsLogger)
       : base(serviceBasicsLogger)
      {
         _logger = logger;
         _logger.LogTrace($"{nameof(ArchivSrvSettingsWrapper)}.Ctor({logger}, {sqlConnectionService}, {basicsWrapper}, {serviceBasicsLogger})");

         var archivSrvAssembly = Assembly.LoadFrom(this.BnwinlocalPath + @"bin\bnNetArchivSrv.dll");
         _typeSettings = archivSrvAssembly.GetType("ALVEDOR.Archiv.bnNETArchivSrv.clsSettings");
         _sqlConnectionService = sqlConnectionService;
         _basicsWrapper = basicsWrapper;
         _logger.LogDebug("bnNetArchivSrv.dll (ALVEDOR.Archiv.bnNETArchivSrv.clsSettings) geladen und initialisiert.");
      }

      /// <summary>
      /// Prüfung, ob in den Archiveinstellungen die Ocr-Erkennung aktiviert wurde
      /// </summary>
      public bool GetOcrRecognitionEnabled()
      {
         _logger.LogTrace("ArchivSrvSettingsWrapper.GetOcrRecognitionEnabled()");
         if (_ocrEnabled != null)
            return _ocrEnabled.Value;

         string settingsString = LoadSettingsString();
         // When no row exists or the content is empty, OCR counts as disabled, and that result is
         // cached too.
         if (string.IsNullOrEmpty(settingsString))
         {
            _logger.LogWarning("Archiv Einstellungen wurden nicht gesetzt. Die Ocr-Erkennung ist deaktiviert!");
            _ocrEnabled = false;
            return _ocrEnabled.Value;
         }

         int iOcrValue = DeserializeSettings(settingsString);
         // Any positive VolltextOCR value enables OCR. Zero or a negative value disables it.
         _ocrEnabled = (iOcrValue > 0);
         _logger.LogDebug($"Ocr-Erkennung ist aktiviert: {_ocrEnabled.Value}");

         return _ocrEnabled.Value;
      }

      public override void Dispose()
      {
         _logger.LogTrace("ArchivSrvSettingsWrapper.Dispose()");
      }

      private string LoadSettingsString()
      {
         _logger.LogTrace("ArchivSrvSettingsWrapper.LoadSettingsString()");

         string dbConnectionString = _basicsWrapper.GetDbConnectionstring(DatebaseFamily.bnGrddaten);
         // The connection string from the basics wrapper must begin with "sql", ignoring case, or
         // this throws. It is then passed through SqlConnectionService.
         if (!dbConnectionString.StartsWith("sql", StringComparison.CurrentCultureIgnoreCase))
            throw new InvalidOperationException("Grddaten-Database is no Sql-database!");

         var connectionstring = _sqlConnectionService.GetConnnectionstring(dbConnectionString);
         using (var connection = new SqlConnection(connectionstring))
         {
            connection.Open();
            using (SqlCommand command = connection.CreateCommand())
            {
               command.CommandText = "select GrdInhalt from GrdFelde where GrdNummer = 'bnNetArchiv';";
               SqlDataReader reader = command.ExecuteReader();
               // Only the first matching row is used, and any further rows are ignored.
               if (reader.HasRows && reader.Read())
               {
                  return reader.GetString(0);
               }
            }
         }

         return string.Empty;
      }

      private int DeserializeSettings(string settingsstring)
      {
         _logger.LogTrace("BasicsWrapper.DeserializeSettings(settingsstring)");
         // The string is written with StreamWriter's default UTF-8 encoding plus a trailing line
         // break. Disposing the writer closes the stream, but ToArray still works on a closed
         // MemoryStream, so a fresh stream over those bytes is deserialized.
         using (var stream = new MemoryStream())
         {
            using (var writer = new StreamWriter(stream))
            {
               writer.BaseStream.Seek(0, SeekOrigin.End);
               writer.WriteLine(settingsstring);
            }

            var serializerSettings = new XmlSerializer(_typeSettings);
            object settings = serializerSettings.Deserialize(new MemoryStream(stream.ToArray()));
            // VolltextOCR must be a public instance field holding an int. Otherwise GetField
            // returns null or the cast fails.
            FieldInfo fiOcrSettings = _typeSettings.GetField("VolltextOCR");
            return (int)fiOcrSettings.GetValue(settings);
         }
      }
   }
}
