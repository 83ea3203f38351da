using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Services;
using Autofac;
using Xunit;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Tests
{
    /// <summary>
    /// The folders are those of the tests' App.config; the test does the Keil service's part.
    /// </summary>
    public class KeilOcrAnalyzerTests : IDisposable
    {
        private const string Keil = Installation.Folder + "Keil/";
        private readonly Installation _installation = new Installation();

        public KeilOcrAnalyzerTests()
        {
            Directory.CreateDirectory(Keil + "Scan");
            foreach (var folder in new[] { Keil + "Ergebnis", Keil + "Fehler" })
            {
                // Mono's file system watcher takes the folder as ImportSettings gives it, with the trailing
                // backslash, as a name of its own: the folder gets that name, and a link the plain one.
                mkdir(folder + "\\", 0x1ED);
                symlink(folder + "\\", folder);
            }
        }

        [DllImport("libc")]
        private static extern int mkdir(string path, int mode);

        [DllImport("libc")]
        private static extern int symlink(string target, string link);

        public void Dispose() => _installation.Dispose();

        /// <summary>
        /// The directory watches that this process holds, one inotify line each in /proc.
        /// </summary>
        private static int Watches() => Directory.GetFiles("/proc/self/fdinfo").Sum(fd =>
        {
            try
            {
                return File.ReadLines(fd).Count(line => line.StartsWith("inotify wd:"));
            }
            catch (IOException)
            {
                return 0;
            }
        });

        [Fact]
        public async Task AnalyzePdfDocument_GivesTheResultOfKeil()
        {
            var pdf = Installation.Folder + "Rechnung.pdf";
            File.Copy(Installation.Folder + "bnwin/Archiv/101/Rechnung.pdf", pdf);
            var watches = Watches();
            var keil = Task.Run(() =>
            {
                while (!File.Exists(Keil + "Scan/Rechnung.pdf"))
                    Thread.Sleep(50);
                File.Delete(Keil + "Scan/Rechnung.pdf");
                File.WriteAllText(Keil + "Ergebnis/Rechnung.pdf", "Ergebnis");
            });

            var analysis = Task.Run(() => _installation.Container.Resolve<KeilOcrAnalyzer>().AnalyzePdfDocument(pdf));

            Assert.Same(analysis, await Task.WhenAny(analysis, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.Equal("Ergebnis", File.ReadAllText(await analysis));
            Assert.False(File.Exists(pdf));
            Assert.Equal(watches, Watches());
        }

        [Fact]
        public void AnalyzePdfDocument_LeavesAFileThatIsNoPdf()
        {
            var image = Installation.Folder + "bnwin/Archiv/102/Lieferschein.png";

            Assert.Equal(image, _installation.Container.Resolve<KeilOcrAnalyzer>().AnalyzePdfDocument(image));
            Assert.True(File.Exists(image));
            Assert.Empty(Directory.GetFiles(Keil + "Scan"));
        }
    }
}
