/*
 * Runs the built service as a separate Mono process against the fixture installation, and judges
 * it by its console output and by what it stored in the databases. Start copies the test output
 * folder into a service folder, rewrites the config, launches the process and collects its output
 * lines. WaitForLog then polls those lines until an expected text appears. Dispose kills the
 * process if it is still running before tearing down the installation, so every test must call
 * Start first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Tests
{
    /// <summary>
    /// The built service, started as the start command starts it, against the stand-ins and with a
    /// config of the test's own.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string ServiceFolder = Installation.Folder + "service/";
        private readonly Installation _installation = new Installation();
        private readonly StringBuilder _log = new StringBuilder();
        private Process _service;

        public void Dispose()
        {
            if (!_service.HasExited)
                _service.Kill();
            _installation.Dispose();
        }

        private void Start(string withoutSetting = null)
        {
            Directory.CreateDirectory(ServiceFolder);
            // Copies every file of the test's output folder, so that folder must hold the service
            // executable and its config.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, ServiceFolder + Path.GetFileName(file));
            var config = XDocument.Load(ServiceFolder + "bnNetArchivOcrService.exe.config");
            // Keys the appSettings entries by their key attribute. A duplicate key makes
            // ToDictionary throw, and a missing BnWinDirectory or missing removed setting throws
            // KeyNotFoundException below.
            var settings = config.Root.Element("appSettings").Elements().ToDictionary(e => (string)e.Attribute("key"));
            // Points the service at the fixture installation's bnwin folder, where the archive
            // files lie.
            settings["BnWinDirectory"].SetAttributeValue("value", Installation.Folder + "bnwin");
            if (withoutSetting != null)
                settings[withoutSetting].Remove();
            config.Save(ServiceFolder + "bnNetArchivOcrService.exe.config");

            var startInfo = new ProcessStartInfo("mono", ServiceFolder + "bnNetArchivOcrService.exe")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            _service = Process.Start(startInfo);
            _service.OutputDataReceived += (sender, args) =>
            {
                // Output lines arrive on another thread, so appending takes the lock.
                lock (_log)
                    _log.AppendLine(args.Data);
            };
            _service.BeginOutputReadLine();
        }

        private void WaitForLog(string text)
        {
            // Polls every 200 ms for up to 60 seconds. The final Assert.Contains fails, showing
            // the collected log, if the text never appeared.
            for (var waited = 0; waited < 60000 && !_log.ToString().Contains(text); waited += 200)
                Thread.Sleep(200);
            Assert.Contains(text, _log.ToString());
        }

        [Fact]
        public void AStart_StoresTheActiveArchivesText_AndLeavesTheOthers()
        {
            Start();
            // The job's end message marks one full run; the service is then killed and the
            // databases are read.
            WaitForLog("Infrastructure.OcrJob\" wurde beendet.");
            _service.Kill();

            Assert.True(_service.WaitForExit(10000));
            Assert.Contains("Rechnung Nummer 4711", (string)_installation.OcrText("ArchivAktiv", 11));
            Assert.Contains("Lieferschein Nummer 815", (string)_installation.OcrText("ArchivAktiv", 12));
            // Blob 13 ends with an empty string, not null, while the blobs of the inactive and
            // separated archives stay null.
            Assert.Equal("", _installation.OcrText("ArchivAktiv", 13));
            Assert.IsType<DBNull>(_installation.OcrText("ArchivInaktiv", 21));
            Assert.IsType<DBNull>(_installation.OcrText("ArchivGetrennt", 41));
            Assert.Contains("Archiv wird übersprungen (Access bzw. Dateibasiert).", _log.ToString());
        }

        [Fact]
        public void AnInactiveArchive_IsProcessed_AndTheProcessEndsWithExitCode10()
        {
            // Removing the active archive's unprocessed blobs leaves it nothing to do. The run
            // then moves on to the inactive archive, and the process ends by itself with exit code
            // 10.
            _installation.Execute("ArchivAktiv", "delete from ArchivDateiBlob where OcrText is null");

            Start();

            Assert.True(_service.WaitForExit(60000));
            Assert.Equal(10, _service.ExitCode);
            Assert.Contains("Rechnung Nummer 4711", (string)_installation.OcrText("ArchivInaktiv", 21));
        }

        [Theory]
        [InlineData("BnWinBenutzer")]
        [InlineData("BnWinDirectory")]
        public void WithoutARequiredSetting_TheOcrRunFails_AndStoresNothing(string setting)
        {
            Start(withoutSetting: setting);
            WaitForLog(setting + " not set.");

            // With a required setting missing, neither the OCR text nor the heartbeat row may be
            // written.
            Assert.IsType<DBNull>(_installation.OcrText("ArchivAktiv", 11));
            Assert.Null(_installation.Execute("bnGrddaten", "select GrdInhalt from GrdFelde where GrdNummer = @p0", "AlvedorOcrErkennung"));
        }
    }
}
