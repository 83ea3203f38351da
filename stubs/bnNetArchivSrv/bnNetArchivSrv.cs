// Stand-in for the main program's archive library bnNetArchivSrv.dll, which is not here: only what
// the service calls by reflection. The files of a revision lie in the installation directory under
// Archiv\<revision id>\; text comes from Debian's pdftotext for PDFs and from tesseract for images.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ALVEDOR.Archiv.bnNETArchivSrv
{
    public class clsbnNETArchivSrv
    {
        internal readonly List<string> TempFolders = new List<string>();

        internal string InstallationDirectory { get; private set; }

        public bool Init(string installationDirectory, string loginInfo, bool eigeneGrunddaten, ref string hint)
        {
            InstallationDirectory = installationDirectory;
            return Directory.Exists(installationDirectory);
        }

        public void Dispose()
        {
            foreach (var folder in TempFolders)
                Directory.Delete(folder, true);
            TempFolders.Clear();
        }
    }

    public class ArchivItemsExtractor
    {
        public List<string> ExtractFilesToTempDirectoryByArchivRevisionId(clsbnNETArchivSrv archivSrv, int revisionId)
        {
            var files = new List<string>();
            var revisionFolder = archivSrv.InstallationDirectory + @"Archiv\" + revisionId;
            if (!Directory.Exists(revisionFolder))
                return files;
            var tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempFolder);
            archivSrv.TempFolders.Add(tempFolder);
            foreach (var file in Directory.GetFiles(revisionFolder))
            {
                var copy = Path.Combine(tempFolder, Path.GetFileName(file));
                File.Copy(file, copy);
                files.Add(copy);
            }
            return files;
        }
    }

    public static class clsLucene
    {
        public static bool ocrExtractDokument(string file, string extension, ref string text, ref string hint)
        {
            var isPdf = string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase);
            var startInfo = new ProcessStartInfo(isPdf ? "pdftotext" : "tesseract", "\"" + file + "\" -")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    hint = error.Trim();
                    return false;
                }
                text = output.Result.Trim();
                return true;
            }
        }
    }

    public class clsSettings
    {
        public int VolltextOCR;
    }
}
