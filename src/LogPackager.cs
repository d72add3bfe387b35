using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;

namespace SupportUtility
{
    /// <summary>
    /// This class adds log files to a zip file
    /// </summary>
    internal class LogPackager : IDisposable
    {
        private const string CORE_LOGS_RELATIVE_PATH = @"Core\Logs";
        private const string ELEMENTS_CS_LOGS_RELATIVE_PATH = @"Elements\CollectionService\Logs";
        private const string ELEMENTS_WS_LOG_RELATIVE_PATH = @"Elements\WebApplication\log";
        private const string ELEMENTS_WS_MAIN_LOG_RELATIVE_PATH = @"Elements\WebApplication\melretro-main\log";
        private Uri relativePathStart = null;
        private ZipPackage package;

        /// <summary>
        /// Creates the zip file, overwriting any existing file
        /// </summary>
        /// <param name="filePath">The path to the zip file</param>
        private LogPackager(string filePath)
        {
            // FileMode.Create replaces an existing archive. FileShare.None keeps the file locked
            // until Dispose closes the package.
            this.package = (ZipPackage)Package.Open(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }
        public void Dispose()
        {
            if (this.package != null)
            {
                // Closing the package writes out the archive, so it is incomplete until Dispose
                // runs.
                this.package.Close();
            }
        }

        public void SetRelativePathStart(string baseDirectory)
        {
            if (string.IsNullOrEmpty(baseDirectory))
            {
                this.relativePathStart = null;
            }
            else
            {
                this.relativePathStart = new Uri(baseDirectory);
            }
        }

        public static void PackageLogs(string installDirectory, string zipFilePath)
        {
            // The using block closes the archive even if packaging throws.
            using (var packager = LogPackager.Open(zipFilePath))
            {
                // This must run before any AddLogs call, because each part's name inside the
                // archive is fixed from relativePathStart when the part is created.
                packager.SetRelativePathStart(installDirectory);
                packager.AddLogs(Path.Combine(installDirectory, CORE_LOGS_RELATIVE_PATH));
                packager.AddLogs(Path.Combine(installDirectory, ELEMENTS_CS_LOGS_RELATIVE_PATH));
                packager.AddLogs(Path.Combine(installDirectory, ELEMENTS_WS_LOG_RELATIVE_PATH));
                packager.AddLogs(Path.Combine(installDirectory, ELEMENTS_WS_MAIN_LOG_RELATIVE_PATH));
            }
        }

        /// <summary>
        /// Creates a new empty zip file, replacing the file if it already exists
        /// </summary>
        /// <param name="filePath">The path to the zip file</param>
        /// <returns>The created log packager object</returns>
        public static LogPackager Open(string filePath)
        {
            return new LogPackager(filePath);
        }

        /// <summary>
        /// Adds all eligible logs in the specified directory to the zip file
        /// </summary>
        /// <param name="logDirectory">The log directory from which to add log files</param>
        public void AddLogs(string logDirectory)
        {
            try
            {
                foreach (string fileName in Directory.EnumerateFiles(logDirectory))
                {
                    // The per-file catch skips only the failing file, so the rest of the directory
                    // is still added.
                    try
                    {
                        AddLog(fileName, null); 
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }        

        /// <summary>
        /// Add a log file to the zip file
        /// </summary>
        /// <param name="filePath">The path to the log file to  add</param>
        /// <param name="contentType">The content type for the log file</param>
        public void AddLog(string filePath, string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                // An empty or null content type falls back to a generic binary type.
                contentType = "application/octet-stream";
            }

            Uri uri = PackUriHelper.CreatePartUri(MakeRelative(filePath));
            // Stream the file content into the destination zip part, created once the file is open
            using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                PackagePart part = package.CreatePart(uri, contentType, CompressionOption.Maximum);
                using (Stream partStream = part.GetStream())
                {
                    CopyStream(fileStream, partStream);
                }
            }
        }

        /// <summary>
        /// Calculates the relative path of the log file if the relative path's start is configured. Otherwise just retrieves
        /// the file name from the full path (meaning the log file will be packaged with the same file name in the root
        /// directory of the zip file).
        /// </summary>
        /// <param name="filePath">The full path of the log file</param>
        /// <returns>The relative path of the log file</returns>
        private Uri MakeRelative(string filePath)
        {
            if (relativePathStart == null)
            {
                // Without a base, every file goes to the archive root by name alone. Two files
                // with the same name then map to the same part, and CreatePart throws for the
                // second one. AddLogs swallows that, so the later file is skipped.
                return new Uri(Path.GetFileName(filePath), UriKind.Relative);
            }

            Uri fullFilePath = new Uri(filePath);
            // Uri.MakeRelativeUri treats a base without a trailing separator as a file, so its
            // last folder stays in the result. For example, base C:\App and file
            // C:\App\Core\Logs\a.log give App/Core/Logs/a.log.
            return this.relativePathStart.MakeRelativeUri(fullFilePath);
        }

        /// <summary>
        /// Streams the contents of one stream into another stream
        /// </summary>
        /// <param name="source">The source stream</param>
        /// <param name="target">The target stream</param>
        private static void CopyStream(Stream source, Stream target)
        {
            // The copy uses a 4096-byte buffer.
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
            {
                target.Write(buf, 0, bytesRead);
            }
        }
    }
}
