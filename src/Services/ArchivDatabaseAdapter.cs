/*
 * Talks to SQL Server for the OCR workflow. It lists every archive in the central archive
 * database, then opens each archive's own database, whose connection string is built from the
 * archive's Pfad, to find blobs that still lack OCR text, and writes recognized text back with a
 * timestamp. Each method opens and closes its own connection. The shared SqlConnectionService
 * supplies the connection strings and is disposed together with this adapter.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using ALVEDOR.Logging;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Dtos;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Services
{
   internal class ArchivDatabaseAdapter : IDisposable
   {
      private readonly ILogger _logger;
      private SqlConnectionService _sqlConnectionService;
      /// <summary>
      /// Limits how many blobs one EnumerateRelatedFiles call returns. Blobs that get non-null
      /// OcrText from UpdateRevision no longer match the query, so later calls pick up the next
      /// batch.
      /// </summary>
      const int MaxCount = 250;

      public ArchivDatabaseAdapter(ILogger logger, SqlConnectionService sqlConnectionService)
      {
         _logger = logger;
         _sqlConnectionService = sqlConnectionService;
      }

      /// <summary>
      /// The rows are read into a list before the connection closes, so callers can enumerate the
      /// result freely. They are ordered by Attribut, then by newest ID first. The integer columns
      /// are cast to the enums without a range check, and a NULL Name or Pfad makes GetString
      /// throw.
      /// </summary>
      public IEnumerable<DtoArchiv> LoadArchive()
      {
         _logger.LogTrace("ArchivDatabaseAdapter.LoadArchive()");
         var connectionstring = _sqlConnectionService.GetConnectionStringArchiv();
         var list = new List<DtoArchiv>();
         using (var connection = new SqlConnection(connectionstring))
         {
            connection.Open();
            using (SqlCommand command = connection.CreateCommand())
            {
               command.CommandText = "select Archive.ID, Archive.[Name], Archive.Pfad, Archive.Typ, Archive.Attribut from Archive order by Archive.Attribut, Archive.ID DESC";
               SqlDataReader reader = command.ExecuteReader();

               while (reader.Read())
               {
                  list.Add(new DtoArchiv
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

         return list;
      }

      /// <summary>
      /// This is an iterator, so nothing runs until the caller enumerates it. The connection stays
      /// open while the caller works through the results and is closed when enumeration ends or is
      /// abandoned.
      /// </summary>
      public IEnumerable<(int fileId, int revisionId)> EnumerateRelatedFiles(DtoArchiv dtoArchiv)
      {
         _logger.LogTrace($"{nameof(ArchivDatabaseAdapter)}.{nameof(EnumerateRelatedFiles)}({dtoArchiv})");

         string connectionstring = _sqlConnectionService.GetConnnectionstring(dtoArchiv.Pfad);
         using(SqlConnection sqlConnection = new SqlConnection(connectionstring))
         {
            sqlConnection.Open();
            using (SqlCommand command = sqlConnection.CreateCommand())
            {
               // Checks the archive database schema first. A database without an OcrText column on
               // ArchivDateiBlob gives an empty sequence and a warning instead of failing the
               // query.
               command.CommandText = @"select Count(*) from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'ArchivDateiBlob' and COLUMN_NAME = 'OcrText'";
               var result = (int)command.ExecuteScalar();
               if (result == 0)
               {
                  _logger.LogWarning($@"Archiv {dtoArchiv.Id} ""{dtoArchiv.Name}"" wird übersprungen (Spalte ""OcrText"" fehlt).");
                  yield break;
               }
            }

            using(SqlCommand command = sqlConnection.CreateCommand())
            {
               // Returns at most MaxCount blobs of this archive, newest ErstelltAm first, as pairs
               // of blob Id and fkArchivFilesRevision.
               command.CommandText = $"select Top {MaxCount} ArchivDateiBlob.Id, ArchivDateiBlob.fkArchivFilesRevision from ArchivDateiBlob where ArchivDateiBlob.fkArchive = @id AND OcrText is null ORDER BY ArchivDateiBlob.ErstelltAm DESC";
               command.Parameters.AddWithValue("id", dtoArchiv.Id);

               SqlDataReader reader = command.ExecuteReader();
               while (reader.Read())
               {
                  yield return (reader.GetInt32(0), reader.GetInt32(1));
               }
            }
         }
      }

      /// <summary>
      /// Stores the text and the current local time on the single blob row with the given Id in the
      /// archive's own database.
      /// </summary>
      public void UpdateRevision(DtoArchiv dtoArchiv, int archivBlobId, string text)
      {
         _logger.LogTrace($"{nameof(ArchivDatabaseAdapter)}.{nameof(UpdateRevision)}({dtoArchiv}, {archivBlobId}, text)");
         string connectionstring = _sqlConnectionService.GetConnnectionstring(dtoArchiv.Pfad);
         using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
         {
            sqlConnection.Open();
            using (SqlCommand command = sqlConnection.CreateCommand())
            {
               command.CommandText = "Update ArchivDateiBlob SET OcrText = @ocrText, TexterkennungDatum=@texterkennungDatum where Id = @id";
               command.Parameters.AddWithValue("id", archivBlobId);
               command.Parameters.AddWithValue("ocrText", text);
               command.Parameters.AddWithValue("texterkennungDatum ", DateTime.Now);
               command.ExecuteNonQuery();
            }
         }
      }

      /// <summary>
      /// The field is set to null, so a second Dispose call does nothing.
      /// </summary>
      public void Dispose()
      {
         _logger.LogTrace("TextErkennungService.Dispose()");
         _sqlConnectionService?.Dispose();
         _sqlConnectionService = null;
      }
   }
}
