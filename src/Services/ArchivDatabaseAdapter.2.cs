using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Dtos;
using ALVEDOR.Logging.Contracts;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Services
{
    /// <summary>
    /// Reads archive definitions from the main archive database, and per archive reads and updates
    /// ArchivDateiBlob rows that still have no OCR text.
    /// </summary>
    class ArchivDatabaseAdapter : IDisposable
    {
        private readonly ALVEDOR.Logging.ILogger _logger;
        private SqlConnectionService _sqlConnectionService;
        /// <summary>
        /// Each archive returns at most 250 pending blobs per call, newest first.
        /// </summary>
        private const int MaxCount = 250;

        public ArchivDatabaseAdapter(ALVEDOR.Logging.ILogger logger, SqlConnectionService sqlConnectionService)
        {
            _logger = logger;
            _sqlConnectionService = sqlConnectionService;
        }

        public IEnumerable<DtoArchiv> LoadArchive()
        {
            _logger.LogTrace($"ArchivDatabaseAdapter.LoadArchive()");

            var connection = _sqlConnectionService.GetConnectionStringArchiv();
            var dtoArchives = new List<DtoArchiv>();

            using (var sqlConnection = new SqlConnection(connection))
            {
                sqlConnection.Open();
                using (var command = sqlConnection.CreateCommand())
                {
                    command.CommandText = "select Archive.ID, Archive.[Name], Archive.Pfad, Archive.Typ, Archive.Attribut from Archive order by Archive.Attribut, Archive.ID DESC";

                    var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        dtoArchives.Add(new DtoArchiv
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.GetString(1),
                            Pfad = reader.GetString(2),
                            Typ = (ArchivTyp)reader.GetInt32(3),
                            Attribut = (ArchivAttribut)reader.GetInt32(4)
                        });
                    }
                }
            }

            return dtoArchives;
        }

        /// <summary>
        /// Lazy iterator. The connection stays open until enumeration finishes or the enumerator is
        /// disposed. Archives whose ArchivDateiBlob has no OcrText column yield nothing and log a
        /// warning.
        /// </summary>
        public IEnumerable<(int, int)> EnumerateRelatedFiles(DtoArchiv dtoArchiv)
        {
            _logger.LogTrace($"{nameof(ArchivDatabaseAdapter)}.{nameof(EnumerateRelatedFiles)}({dtoArchiv})");

            var connection = _sqlConnectionService.GetConnnectionstring(dtoArchiv.Pfad);
            using (var sqlConnection = new SqlConnection(connection))
            {
                sqlConnection.Open();
                using (var command = sqlConnection.CreateCommand())
                {
                    command.CommandText = "select Count(*) from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'ArchivDateiBlob' and COLUMN_NAME = 'OcrText'";
                    var count = (int)command.ExecuteScalar();
                    
                    if (count == 0)
                    {
                        _logger.LogWarning($"Archiv {dtoArchiv.Id} \"{dtoArchiv.Name}\" wird übersprungen (Spalte \"OcrText\" fehlt).");
                        yield break;
                    }
                }
                
                using (var command = sqlConnection.CreateCommand())
                {
                    command.CommandText = $"select Top {MaxCount} ArchivDateiBlob.Id, ArchivDateiBlob.fkArchivFilesRevision from ArchivDateiBlob where ArchivDateiBlob.fkArchive = @id AND OcrText is null ORDER BY ArchivDateiBlob.ErstelltAm DESC";
                    command.Parameters.AddWithValue("id", dtoArchiv.Id);

                    var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Each tuple holds the blob Id first and the fkArchivFilesRevision second.
                        yield return (reader.GetInt32(0), reader.GetInt32(1));
                    }
                }
            }
        }

        /// <summary>
        /// Writing any non-null text, even an empty string, removes the blob from the OcrText is
        /// null selection above.
        /// </summary>
        public void UpdateRevision(DtoArchiv dtoArchiv, int archivBlobId, string text)
        {
            _logger.LogTrace($"{nameof(ArchivDatabaseAdapter)}.{nameof(UpdateRevision)}({dtoArchiv}, {archivBlobId}, {nameof(text)})");

            var connection = _sqlConnectionService.GetConnnectionstring(dtoArchiv.Pfad);
            using (var sqlConnection = new SqlConnection(connection))
            {
                sqlConnection.Open();
                using (var command = sqlConnection.CreateCommand())
                {
                    command.CommandText = "Update ArchivDateiBlob SET OcrText = @ocrText, TexterkennungDatum=@texterkennungDatum where Id = @id";

                    command.Parameters.AddWithValue("id", archivBlobId);
                    command.Parameters.AddWithValue("ocrText", text);
                    // The timestamp is local server time.
                    command.Parameters.AddWithValue("texterkennungDatum ", DateTime.Now);
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            _logger.LogTrace("TextErkennungService.Dispose()");

            _sqlConnectionService?.Dispose();
            _sqlConnectionService = null;
        }
    }
}
