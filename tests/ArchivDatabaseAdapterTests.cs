/*
 * Checks the archive database adapter and the base-data adapter against the fixture databases of
 * an Installation. xUnit makes a fresh instance of the class for each test, so every test gets its
 * own installation, built anew and disposed afterwards, and changes never carry over. Tests
 * resolve the adapters from the installation's Autofac container and check their effects with
 * plain statements through Installation.Execute, which returns one value, or null when no row
 * matches.
 */
using System;
using System.Linq;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Dtos;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Services;
using Autofac;
using Xunit;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Tests
{
    public class ArchivDatabaseAdapterTests : IDisposable
    {
        private readonly Installation _installation = new Installation();

        public void Dispose() => _installation.Dispose();

        /// <summary>
        /// Picks the loaded archive with the given id; Single throws when it is missing or appears
        /// twice, so a changed fixture fails the test early.
        /// </summary>
        private DtoArchiv Archiv(int id) => _installation.Container.Resolve<ArchivDatabaseAdapter>().LoadArchive().Single(a => a.Id == id);

        [Fact]
        public void LoadArchive_GivesTheArchivesByAttributeThenNewestId()
        {
            var archive = _installation.Container.Resolve<ArchivDatabaseAdapter>().LoadArchive()
                .Select(a => (a.Id, a.Typ, a.Attribut));

            // Aktiv comes before Inaktiv, which comes before Getrennt. Within Aktiv, the Access
            // archive 3 precedes the SQL archive 1, so the higher id leads whatever the type.
            Assert.Equal(new[]
            {
                (3, ArchivTyp.Access, ArchivAttribut.Aktiv),
                (1, ArchivTyp.Sql, ArchivAttribut.Aktiv),
                (2, ArchivTyp.Sql, ArchivAttribut.Inaktiv),
                (4, ArchivTyp.Sql, ArchivAttribut.Getrennt)
            }, archive);
        }

        [Fact]
        public void EnumerateRelatedFiles_GivesTheBlobsWithoutText_NewestFirst()
        {
            var relatedFiles = _installation.Container.Resolve<ArchivDatabaseAdapter>().EnumerateRelatedFiles(Archiv(1));

            // The pairs are blob id and revision id, in descending order 13, 12, 11, each with its
            // revision 103, 102, 101.
            Assert.Equal(new[] { (13, 103), (12, 102), (11, 101) }, relatedFiles);
        }

        [Fact]
        public void EnumerateRelatedFiles_SkipsAnArchiveWithoutOcrTextColumn()
        {
            // This table has no OcrText column; the adapter must return nothing for such an
            // archive instead of failing on the missing column.
            _installation.Execute("ArchivAlt", "create table ArchivDateiBlob (Id int, fkArchive int, fkArchivFilesRevision int, ErstelltAm datetime)");
            _installation.Execute("ArchivAlt", "insert into ArchivDateiBlob values (@p0, @p1, @p2, @p3)", 51, 5, 101, DateTime.Now);
            // Archive 5 is built by hand rather than loaded; its Pfad joins the SQL prefix and the
            // connection string with a semicolon.
            var archiv = new DtoArchiv { Id = 5, Name = "Archiv 2000", Pfad = "SQL;" + _installation.ConnectionString("ArchivAlt") };

            Assert.Empty(_installation.Container.Resolve<ArchivDatabaseAdapter>().EnumerateRelatedFiles(archiv));
        }

        [Fact]
        public void UpdateRevision_StoresTextAndDate_AndTheBlobIsDone()
        {
            var adapter = _installation.Container.Resolve<ArchivDatabaseAdapter>();

            adapter.UpdateRevision(Archiv(1), 12, "Lieferschein");

            Assert.Equal("Lieferschein", _installation.OcrText("ArchivAktiv", 12));
            // Execute gives null when no row matches, so a non-null result means the recognition
            // date was set.
            Assert.NotNull(_installation.Execute("ArchivAktiv", "select TexterkennungDatum from ArchivDateiBlob where Id = @p0 and TexterkennungDatum is not null", 12));
            Assert.DoesNotContain((12, 102), adapter.EnumerateRelatedFiles(Archiv(1)));
        }

        [Fact]
        public void LogIsAlive_WritesTheHeartbeat_AlsoOverAnEarlierOne()
        {
            _installation.Container.Resolve<GrunddatAdapter>().LogIsAlive();
            // Overwriting the content with alt lets the second call show that it replaces the
            // existing row rather than adding one.
            _installation.Execute("bnGrddaten", "update GrdFelde set GrdInhalt = @p0 where GrdNummer = @p1", "alt", "AlvedorOcrErkennung");

            _installation.Container.Resolve<GrunddatAdapter>().LogIsAlive();

            // Exactly one row must remain, and its content must end with @ and the machine name,
            // so the value alt was overwritten.
            Assert.Equal(1, _installation.Execute("bnGrddaten", "select count(*) from GrdFelde where GrdNummer = @p0", "AlvedorOcrErkennung"));
            Assert.EndsWith("@" + Environment.MachineName, (string)_installation.Execute("bnGrddaten", "select GrdInhalt from GrdFelde where GrdNummer = @p0", "AlvedorOcrErkennung"));
        }
    }
}
