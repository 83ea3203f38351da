/*
 * Integration tests for TextErkennungService.VerarbeiteArchive, run against the databases held by
 * an Installation fixture. Each test sets up the archive data, resolves the service from the
 * fixture's Autofac container and checks the OcrText of blob 11 in ArchivAktiv and blob 21 in
 * ArchivInaktiv. They also check whether the service turns to the inactive archive.
 */
using System;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Services;
using Autofac;
using Xunit;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Tests
{
    public class TextErkennungServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own Installation,
        /// which Dispose releases afterwards.
        /// </summary>
        private readonly Installation _installation = new Installation();

        public void Dispose() => _installation.Dispose();

        [Fact]
        public void VerarbeiteArchive_SkipsADeletedArchive()
        {
            // Sets Attribut to 2 on archive ID 1. The test then expects blob 11 to keep a null
            // OcrText.
            _installation.Execute("Archiv", "update Archive set Attribut = @p0 where ID = @p1", 2, 1);

            _installation.Container.Resolve<TextErkennungService>().VerarbeiteArchive();

            Assert.IsType<DBNull>(_installation.OcrText("ArchivAktiv", 11));
        }

        [Fact]
        public void VerarbeiteArchive_ProcessesTheInactiveArchive_AfterAnActiveArchiveWithoutPendingBlobs()
        {
            // Removes every ArchivAktiv blob that still lacks text, so the active archive has no
            // pending work.
            _installation.Execute("ArchivAktiv", "delete from ArchivDateiBlob where OcrText is null");
            var service = _installation.Container.Resolve<TextErkennungService>();

            service.VerarbeiteArchive();

            Assert.Contains("Rechnung Nummer 4711", (string)_installation.OcrText("ArchivInaktiv", 21));
            Assert.True(service.InaktivesArchivVerarbeitet);
        }

        [Fact]
        public void VerarbeiteArchive_LeavesTheInactiveArchive_AfterAnActiveArchiveWithBlobs()
        {
            var service = _installation.Container.Resolve<TextErkennungService>();

            service.VerarbeiteArchive();

            Assert.Contains("Rechnung Nummer 4711", (string)_installation.OcrText("ArchivAktiv", 11));
            // The active archive still had pending blobs, so blob 21 in the inactive archive is
            // expected to stay unprocessed.
            Assert.IsType<DBNull>(_installation.OcrText("ArchivInaktiv", 21));
            Assert.False(service.InaktivesArchivVerarbeitet);
        }
    }
}
