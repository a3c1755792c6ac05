/*
 * Decides whether a file is a zip archive holding a job package, using a mode string compared
 * case-insensitively with "Fast", "Strict" and "Static". Fast looks only at entry names. Strict
 * also reads the first descriptor entry and requires it to be non-empty. Any other mode, Static
 * included, always returns false, and paths not ending in ".zip" return false without opening the
 * file.
 */
using PribeTix.Logging;
using System;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PribeTix.Model
{
    public class JobDetermination
    {
        /// <summary>
        /// The mode checks use current-culture, case-insensitive comparison, so "fast" or "FAST"
        /// count, and a null mode matches none of them.
        /// </summary>
        public static bool IsStatic(string jobDetection)
        {
            return "Static".Equals(jobDetection, StringComparison.CurrentCultureIgnoreCase);
        }
        public static bool IsFast(string jobDetection)
        {
            return "Fast".Equals(jobDetection, StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool IsStrict(string jobDetection)
        {
            return "Strict".Equals(jobDetection, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Opens the archive read-only. Exceptions from opening or reading, such as a missing file
        /// or an invalid archive, are not caught and reach the caller.
        /// </summary>
        public static bool FileContainsJob(string fileName, string jobDetection)
        {
            bool containsJob=false;
            Logger.Details.Debug(nameof(FileContainsJob) + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY fileName="+fileName+" jobDetection="+jobDetection);
            if (!string.IsNullOrEmpty(fileName) && fileName.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase))
            {
                // ZipArchive takes ownership of the FileStream and disposes it when the archive is
                // disposed at the end of the using block.
                using (var fileStream = File.Open(fileName,FileMode.Open,FileAccess.Read))
                using (var archiveToEvaluate = new ZipArchive(
                   fileStream, ZipArchiveMode.Read))
                {  
                    // Entry.Name is the last path segment, so an entry in a subfolder of the
                    // archive counts as well; the query is re-run for each Contains.
                    var entryNames = archiveToEvaluate.Entries.Select(x => x.Name);
                    // && binds tighter than ||: a document.xml entry alone is enough, otherwise
                    // index.xml, _inhalt.html and job.xml must all be present. Example: index.xml
                    // and job.xml without _inhalt.html and without document.xml gives false.
                    bool containsJobMarkers = entryNames.Contains("index.xml",StringComparer.CurrentCultureIgnoreCase) 
                                            && entryNames.Contains("_inhalt.html",StringComparer.CurrentCultureIgnoreCase)
                                            && entryNames.Contains("job.xml",StringComparer.CurrentCultureIgnoreCase) 
                                            || entryNames.Contains("document.xml",StringComparer.CurrentCultureIgnoreCase);
                    if (IsFast(jobDetection))
                    {
                        containsJob = containsJobMarkers;
                    } else if (IsStrict(jobDetection))
                    {
                        if (containsJobMarkers)
                        {
                            // Takes the first entry in archive order named document.xml or job.xml
                            // and reads it as text. Content consisting only of whitespace still
                            // counts as non-empty.
                            string inhaltString;
                            using (var inhaltReader =
                                new StreamReader(archiveToEvaluate.Entries.Where(x => 
                                        x.Name.Equals("document.xml",StringComparison.CurrentCultureIgnoreCase) 
                                        || x.Name.Equals("job.xml",StringComparison.CurrentCultureIgnoreCase)).ToArray()[0]
                                    .Open()))
                            {
                                inhaltString = inhaltReader.ReadToEnd();
                            }
                            if (!string.IsNullOrEmpty(inhaltString))
                            {
                                containsJob = true;
                            }
                        }
                    }
                }
            }
            Logger.Details.Debug(
                $"{nameof(FileContainsJob)}.{MethodBase.GetCurrentMethod()?.Name} "+
                $"event=METHOD_EXIT "+
                $"fileName={fileName} "+
                $"containsJob={containsJob}"
            );
            return containsJob;
        }
    }
}
