using ALVEDOR.Logging.Contracts;
using Alvedor.bnNETServiceBasics.Wrapper.BaseClasses;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Alvedor.bnNETServiceBasics.Wrapper.Basics;
using Alvedor.bnNETServiceBasics.Wrapper.Basics.Enums;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Services;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Wrapper.Archiv
{
    /// <summary>
    /// Reads the archive settings from the Grddaten database and reports whether text recognition
    /// is switched on.
    /// </summary>
    class ArchivSrvSettingsWrapper : BnWinWrapper
    {
        private readonly Type _typeSettings;
        private readonly SqlConnectionService _sqlConnectionService;
        private readonly BasicsWrapper _basicsWrapper;
        /// <summary>
        /// Caches the result of the first lookup. Changing the setting takes effect only for a new
        /// instance.
        /// </summary>
        private bool? _ocrEnabled;

        
        public ArchivSrvSettingsWrapper(ALVEDOR.Logging.ILogger logger, SqlConnectionService sqlConnectionService, BasicsWrapper basicsWrapper) : base(logger)
        {
            Logger.LogTrace($"{nameof(ArchivSrvSettingsWrapper)}.Ctor({logger}, {sqlConnectionService}, {basicsWrapper})");

            var typeArchivSrv = Assembly.LoadFrom(BnwinlocalPath + "bin\\bnNetArchivSrv.dll");
            _typeSettings = typeArchivSrv.GetType("ALVEDOR.Archiv.bnNETArchivSrv.clsSettings");
            _sqlConnectionService = sqlConnectionService;
            _basicsWrapper = basicsWrapper;
            Logger.LogDebug($"bnNetArchivSrv.dll (ALVEDOR.Archiv.bnNETArchivSrv.clsSettings) geladen und initialisiert.");
        }

        /// <summary>
        /// Returns false without throwing when no settings row exists or its content is empty. That
        /// false result is cached too.
        /// </summary>
        public bool GetOcrRecognitionEnabled()
        {
            Logger.LogTrace($"ArchivSrvSettingsWrapper.GetOcrRecognitionEnabled()");

            if (_ocrEnabled.HasValue)
                return _ocrEnabled.Value;

            var settingsString = LoadSettingsString();
            if(string.IsNullOrEmpty(settingsString))
            {
                Logger.LogWarning("Archiv Einstellungen wurden nicht gesetzt. Die Ocr-Erkennung ist deaktiviert!");
                _ocrEnabled = false;
                return _ocrEnabled.Value;
            }

            var volltextOcr = DeserializeSettings(settingsString);
            // Any VolltextOCR value greater than zero switches recognition on. Zero and negative
            // values switch it off.
            _ocrEnabled = volltextOcr > 0;
            Logger.LogDebug($"Ocr-Erkennung ist aktiviert: {_ocrEnabled.Value}");
            return _ocrEnabled.Value;
        }

        public override void Dispose()
        {
            Logger.LogTrace($"ArchivSrvSettingsWrapper.Dispose()");
        }

        private string LoadSettingsString()
        {
            Logger.LogTrace($"ArchivSrvSettingsWrapper.LoadSettingsString()");

            var grunddatConnection = _basicsWrapper.GetDbConnectionstring(DatebaseFamily.Grddaten);
            // Only connection strings that start with "sql" (any casing) are accepted. Any other
            // database type throws before a connection is opened.
            if(!grunddatConnection.StartsWith("sql", StringComparison.CurrentCultureIgnoreCase))
                throw new InvalidOperationException("Grddaten-Database is no Sql-database!");

            var connectionstring = _sqlConnectionService.GetConnnectionstring(grunddatConnection);
            using (var sqlConnection = new SqlConnection(connectionstring))
            {
                sqlConnection.Open();
                using (var sqlCommand = sqlConnection.CreateCommand())
                {
                    sqlCommand.CommandText = "select GrdInhalt from GrdFelde where GrdNummer = 'bnNetArchiv';";
                    var sqlDataReader = sqlCommand.ExecuteReader();
                    // Only the first matching row is used.
                    if (!sqlDataReader.HasRows || !sqlDataReader.Read())
                    {
                        return string.Empty;
                    }

                    return sqlDataReader.GetString(0);
                }
            }
        }

        /// <summary>
        /// Deserializes the XML into clsSettings and reads its public VolltextOCR field, which is
        /// cast to int.
        /// </summary>
        private int DeserializeSettings(string settingsstring)
        {
            Logger.LogTrace("BasicsWrapper.DeserializeSettings(settingsstring)");

            using (var stream = new MemoryStream())
            {
                // Disposing the writer flushes it and also closes the memory stream. ToArray still
                // works on a closed MemoryStream, so the bytes are copied afterwards.
                using (var sw = new StreamWriter(stream))
                {
                    sw.BaseStream.Seek(0, SeekOrigin.End);
                    sw.WriteLine(settingsstring);
                }

                var serializer = new XmlSerializer(_typeSettings);

                var obj = serializer.Deserialize(new MemoryStream(stream.ToArray()));
                
                var volltextOcrField = _typeSettings.GetField("VolltextOCR");

                return (int)volltextOcrField.GetValue(obj);
            }
        }
    }
}
