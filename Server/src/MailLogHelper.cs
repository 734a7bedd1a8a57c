/*
 * Manages the mail-backup log files in Program.DataFolder, meaning every file whose name ends in
 * "mail-backup.log". It trims each file to its newest 10,000 lines, deletes files past an age
 * limit, and builds an in-memory ZIP of trimmed copies. Trimming always works on a temporary copy,
 * and the original is replaced only by the final move.
 */
using System;
using System.IO;
using System.Linq;
using Common.Logging;
using Common.Utility;
using Server;
using SharpCompress.Archives.Zip;

namespace Prisafen.CloudBackup.Server
{
    /// <summary>
    /// IMAP logs helper class.
    /// </summary>
    public class MailLogHelper
    {
        /// <summary>
        /// Default log tag.
        /// </summary>
        private static readonly string LogTag = Log.LogTagFromType<MailLogHelper>();

        /// <summary>
        /// The line cap applied by CutFileLines, both to the log files themselves and to the copies
        /// put in the ZIP.
        /// </summary>
        private const int MaxFileLines = 10000;

        /// <summary>
        /// Creates the log file name.
        /// </summary>
        /// <returns>Log file name.</returns>
        public static string CreateLogFileName()
        {
            // Uses the local date as eight digits, so the name matches the pattern in GetLogFiles.
            return $"{System.DateTime.Now:yyyyMMdd}-mail-backup.log";
        }

        /// <summary>
        /// Cuts the file lines to given number taking the latest lines.
        /// </summary>
        public static void CutFileLines(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            // The copy and the read happen outside the try, so their exceptions reach the caller.
            // Failures in the trimming write are logged instead.
            string tempFilePath = Utility.CreateTempFilePath(filePath);
            File.Copy(filePath, tempFilePath);

            string[] lines = File.ReadAllLines(tempFilePath);
            if (lines.Length <= MaxFileLines)
            {
                try
                {
                    File.Delete(tempFilePath);
                }
                catch (Exception)
                {
                }

                return;
            }

            int skip = 0;
            if (lines.Length > MaxFileLines)
            {
                skip = lines.Length - MaxFileLines;
            }

            try
            {
                var latest = lines.Skip(skip).Take(MaxFileLines);
                File.WriteAllLines(tempFilePath, latest);
                // Replace the given file with new file
                File.Move(tempFilePath, filePath, true);
                // Remove temp file
                File.Delete(tempFilePath);
            }
            catch (Exception ioEx)
            {
                Log.WriteErrorMessage(LogTag, "CutFileLines", ioEx, ioEx.Message);
                // Might be still there, let's try to delete it
                try
                {
                    File.Delete(tempFilePath);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Deletes the old files.
        /// </summary>
        /// <param name="days">Days.</param>
        public static void DeleteOldFiles(int days)
        {
            // The standard log is exempt from age-based deletion, but it is still trimmed and
            // zipped.
            var allLogFiles = GetLogFiles().Where(x => Path.GetFileName(x) != "standard-mail-backup.log");
            var now = System.DateTime.UtcNow;
            foreach (var allLogFile in allLogFiles)
            {
                try
                {
                    var creationTime = File.GetCreationTimeUtc(allLogFile);
                    // TimeSpan.Days counts whole days. With days = 7, a file is deleted only once
                    // it is at least 8 full days old by creation time.
                    if ((now - creationTime).Days > days)
                    {
                        File.Delete(allLogFile);
                    }

                }
                catch (Exception ex)
                {
                    // A failure on one file is logged, and the loop moves on to the next file.
                    Log.WriteErrorMessage(LogTag, "DeleteOldFiles", ex, ex.Message);
                }
            }
        }

        /// <summary>
        /// Cuts the lines of the files.
        /// </summary>
        public static void CutLinesInFiles()
        {
            var files = GetLogFiles();
            foreach (var file in files)
            {
                CutFileLines(file);
            }
        }

        /// <summary>
        /// Creates ZIP file from the IMAP log.
        /// </summary>
        /// <returns>The byte array of the ZIP file.</returns>
        public static byte[] CreateImapLogsZipFile()
        {
            string[] logFiles = GetLogFiles();

            using (MemoryStream ms = new MemoryStream())
            {
                using (var archive = ZipArchive.Create())
                {
                    foreach (var f in logFiles)
                    {
                        string name = Path.GetFileName(f);
                        // Each log is copied, and the copy is trimmed, so the ZIP entry holds at
                        // most 10,000 lines while the log itself is left untouched.
                        string tempFilePath = Utility.CreateTempFilePath(f);
                        try
                        {
                            File.Copy(f, tempFilePath, true);
                            CutFileLines(tempFilePath);
                            var msx = new MemoryStream(File.ReadAllBytes(tempFilePath));
                            archive.AddEntry(name, msx, msx.Length);
                            File.Delete(tempFilePath);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                File.Delete(tempFilePath);
                            }
                            catch (Exception)
                            {
                            }

                            // After the temp copy is removed, the exception is rethrown, so one
                            // failing file aborts the whole archive.
                            throw;
                        }
                    }

                    archive.SaveTo(ms);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Gets the log files.
        /// </summary>
        /// <returns>A string array.</returns>
        private static string[] GetLogFiles()
        {
            // Not recursive. The pattern matches both the dated files and
            // "standard-mail-backup.log".
            return Directory.GetFiles(global::Server.Program.DataFolder, "*mail-backup.log");
        }
    }
}
