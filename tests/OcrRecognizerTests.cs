/*
 * Checks the archive wrapper's file extraction and the OCR recognizer against the invoice PDF of
 * revision 101, which lies in the fixture's bnwin Archiv folder. Recognition is switched on or off
 * through the bnNetArchiv row of the base data, whose content is a serialized clsSettings document
 * with a VolltextOCR value.
 */
using System;
using System.IO;
using System.Linq;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Services;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Wrapper.Archiv;
using Autofac;
using Xunit;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Tests
{
    public class OcrRecognizerTests : IDisposable
    {
        private const string Pdf = Installation.Folder + "bnwin/Archiv/101/Rechnung.pdf";
        private readonly Installation _installation = new Installation();

        public void Dispose() => _installation.Dispose();

        [Fact]
        public void ExtractFilesToTempDirectoryByArchivRevisionId_GivesCopiesOfTheRevisionsFiles()
        {
            // Assert.Single also fails when the revision folder yields more or fewer than one
            // file.
            var file = Assert.Single(_installation.Container.Resolve<ArchivWrapper>().ExtractFilesToTempDirectoryByArchivRevisionId(101));

            Assert.Equal("Rechnung.pdf", Path.GetFileName(file));
            // A different path with the same bytes shows that the file was copied, not handed out
            // in place.
            Assert.NotEqual(Path.GetFullPath(Pdf), Path.GetFullPath(file));
            Assert.Equal(File.ReadAllBytes(Pdf), File.ReadAllBytes(file));
        }

        [Fact]
        public void Analyze_GivesTheWordsOfAPdf()
        {
            var (success, text) = _installation.Container.Resolve<OcrRecognizer>().Analyze(Pdf);

            Assert.True(success);
            Assert.Equal("Rechnung Nummer 4711\nBetrag 120 Euro", text);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<clsSettings><VolltextOCR>0</VolltextOCR></clsSettings>")]
        public void Analyze_SkipsWhenRecognitionIsSwitchedOff(string settings)
        {
            // Both a missing settings row and VolltextOCR 0 must count as switched off, giving
            // success with empty text.
            if (settings == null)
                _installation.Execute("bnGrddaten", "delete from GrdFelde where GrdNummer = @p0", "bnNetArchiv");
            else
                _installation.Execute("bnGrddaten", "update GrdFelde set GrdInhalt = @p0 where GrdNummer = @p1", settings, "bnNetArchiv");

            Assert.Equal((true, ""), _installation.Container.Resolve<OcrRecognizer>().Analyze(Pdf));
        }

        [Theory]
        [InlineData("Scan.tif", true)]
        [InlineData("Scan.png", false)]
        public void Analyze_GivesNoTextForATifOrAnUnreadableFile(string name, bool success)
        {
            var file = Installation.Folder + name;
            // Neither file holds an image: the .tif case expects success with empty text, the .png
            // case failure, also with empty text.
            File.WriteAllText(file, "kein Bild");

            Assert.Equal((success, ""), _installation.Container.Resolve<OcrRecognizer>().Analyze(file));
        }
    }
}
