/*
 * Narrows a folder listing to the files worth uploading, rewrites names whose characters the rules
 * reject, orders the files of a package and strips characters that cannot appear in a path.
 * FilterAcceptedFileNames returns bare names without a directory.
 * RenameFilenameWithInvalidCharacters matches those names back against full paths, or against an
 * extraction directory in zip mode, and SortFileNames needs the directory to read write times.
 * Errors inside renaming, sorting and the ignored-file logging are logged and swallowed, so
 * callers always get an array back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using static PribeTix.Model.ClientFolder;

namespace PribeTix.Model
{
    public class FilterUtils
    {
        /// <summary>
        /// Characters Windows forbids in a file name; ReplaceInvalidCharactersInFilename turns each
        /// match into an underscore.
        /// </summary>
        private const string notAllowedSignsPattern = @"[\\/:*?""<>|]";
        private const string replacedWithUnderline = "_";
        /// <summary>
        /// Negated class: it matches any character other than hyphen, space, &amp;, (, ), +, .,
        /// digits, ASCII letters, underscore and the Latin-1 letters À-Ö, Ø-ö, ø-ÿ, so × and ÷
        /// count as invalid.
        /// </summary>
        private const string allowedSignsPattern = @"[^- &()+.0-9A-Z_a-zÀ-ÖØ-öø-ÿ]";

        /// <summary>
        /// Every character of excludedPrefixes is a banned first character, so "~." drops
        /// "~tmp.pdf" and ".x"; an empty string excludes nothing. Enumerable.Except also collapses
        /// duplicate names, and the five extensions are matched case-insensitively.
        /// </summary>
        public static string[] FilterAcceptedFileNames(string[] fullPathArr, string excludedPrefixes)
        {
            string[] filenames = fullPathArr.Select(p => Path.GetFileName(p))
                .Except(CommonConst.ExcludedFileNames, StringComparer.CurrentCultureIgnoreCase)
                .Where(p => !excludedPrefixes.Contains(p.Substring(0, 1)))
                .Where(p => !p.EndsWith(".ses", StringComparison.CurrentCultureIgnoreCase) &&
                            !p.EndsWith(".set", StringComparison.CurrentCultureIgnoreCase) &&
                            !p.EndsWith(".ids", StringComparison.CurrentCultureIgnoreCase) &&
                            !p.EndsWith(".idu", StringComparison.CurrentCultureIgnoreCase) &&
                            !p.EndsWith(".idv", StringComparison.CurrentCultureIgnoreCase)
                ).ToArray();

            // Logging of the dropped names sits in its own try, so a failure there never loses the
            // filtered result.
            try
            {
                var fileNameSet = fullPathArr.Select(Path.GetFileName)
                    .ToList();

                // Names present in the listing but absent from the result, meaning those removed
                // by one of the filters above.
                var ignoredFilenames = fileNameSet
                    .Except(filenames)
                    .ToList();

                // Only reached when at least one name was dropped, so fullPathArr has an element
                // at index 0.
                if (ignoredFilenames.Count > 0)
                {
                    Logger.Details.Debug(
                        $"{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT Ignored files = {string.Join(", ", ignoredFilenames)} Path={Path.GetDirectoryName(fullPathArr[0])}");
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(
                    $"{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignore Exception");
            }
            
            return filenames;
        }

        /// <summary>
        /// Swaps only the Windows-forbidden characters, for example "a:b?.pdf" becomes "a_b_.pdf".
        /// </summary>
        public static string ReplaceInvalidCharactersInFilename(string filename)
        {
            return Regex.Replace(filename, notAllowedSignsPattern, replacedWithUnderline);
        }

        public static string ReplaceInvalidSignsInFilename(string filename)
        {
            // The match check returns the same string untouched when nothing is disallowed; "Größe
            // #1.pdf" becomes "Größe _1.pdf".
            if (Regex.Match(filename, allowedSignsPattern).Success)
            {
                return Regex.Replace(filename, allowedSignsPattern, replacedWithUnderline);
            }

            return filename;
        }

        /// <summary>
        /// Returns one name per input, in input order: the new name after a successful rename,
        /// otherwise the original. Nothing is renamed for a subfolder whose ContainsJob is set. In
        /// zip mode, fullPatList[0] is the directory holding the extracted files, and the archive
        /// at fullPath is rebuilt once any file has changed.
        /// </summary>
        public static string[] RenameFilenameWithInvalidCharacters(List<string> fullPatList, List<string> filenames,
            DocumentTypeSubfolder documentTypeSubfolder, bool zip = false, string? fullPath = null)
        {
            List<string> renamedFilenames = new();
            bool changed = false;

            foreach (var file in filenames)
            {
                int i = 0;
                if (Regex.Match(file, allowedSignsPattern).Success && !documentTypeSubfolder.ContainsJob)
                {
                    try
                    {
                        string filePath = string.Empty;

                        if (!zip)
                        {
                            // Takes the first full path whose file name equals the bare name.
                            filePath = fullPatList.Find(x => string.Equals(Path.GetFileName(x), file, StringComparison.Ordinal));
                        }
                        else
                        {
                            filePath = Path.Combine(fullPatList[0], file);
                        }

                        string resultFilename = Regex.Replace(file, allowedSignsPattern, replacedWithUnderline);

                        string tempFilename = resultFilename;

                        //avoid the override of an existing file which has the same name
                        while (File.Exists(Directory.GetParent(filePath).FullName + "\\" + resultFilename))
                        {
                            // Example: "Rech#1.pdf" becomes "Rech_1.pdf". If that exists,
                            // "Rech_1_1.pdf" is tried, then "Rech_1_2.pdf". The suffix goes before
                            // the first dot, so "a#b.tar.gz" becomes "a_b_1.tar.gz". A name
                            // without a dot makes Insert throw, and the catch keeps the original
                            // name.
                            i++;
                            resultFilename = tempFilename.Insert(tempFilename.IndexOf('.'), "_" + i);
                        }

                        // Source path is the path of item that is being renamed;
                        // destination path is the path to the new item.
                        File.Move(filePath, Directory.GetParent(filePath).FullName + "\\" + resultFilename, false);
                        // Set only after a move succeeds; it decides whether the archive is
                        // rebuilt.
                        changed = true;
                        //add to the list
                        renamedFilenames.Add(resultFilename);
                        Logger.Final.Information(
                            $"mandant={documentTypeSubfolder.Parent?.Client?.Id} " +
                            $"category={documentTypeSubfolder.DocumentType?.Category} " +
                            $"documentName={documentTypeSubfolder.DocumentType?.Name} " +
                            $"file={resultFilename} " +
                            $"state=filenameChanged " +
                            $"details={file}"
                        );
                    }
                    catch (Exception e)
                    {
                        Logger.Details.Error(e, "Ignore Exception");
                        // On any failure the original name is kept, so the caller still sees every
                        // file.
                        renamedFilenames.Add(file);
                    }
                }
                else
                {
                    renamedFilenames.Add(file);
                }
            }

            // The non-short-circuit & still requires all three conditions. The old archive is
            // deleted first because ZipFile.CreateFromDirectory throws when the target file
            // already exists.
            if (zip && !string.IsNullOrWhiteSpace(fullPath) & changed)
            {
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }

                ZipFile.CreateFromDirectory(fullPatList[0], fullPath);
            }

            return renamedFilenames.ToArray();
        }

        /// <summary>
        /// SortAlnum uses the Windows natural comparison, so "scan2.pdf" sorts before "scan10.pdf".
        /// SortDate orders by last write time, oldest first, with each name resolved under path. On
        /// an error the list is returned as it stands; for SortDate that is the input order.
        /// </summary>
        public static string[] SortFileNames(string[] filenames, PackageModeEnum? realPackageMode, string path)
        {
            // A null mode and None both keep the input order and return the same array instance.
            if (realPackageMode == null || realPackageMode == PackageModeEnum.None) return filenames;
            var sortedFileList = filenames.ToList();
            try
            {
                if (realPackageMode == PackageModeEnum.SortAlnum)
                {
                    var comparer1 = Comparer<string>.Create((x, y) => SafeNativeMethods.StrCmpLogicalW(x, y));
                    sortedFileList.Sort(comparer1);
                }
                else if (realPackageMode == PackageModeEnum.SortDate)
                {
                    sortedFileList = sortedFileList
                        .OrderBy(filename => File.GetLastWriteTime(Path.Combine(path, filename)))
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignore Exception");
            }

            return sortedFileList.ToArray();
        }

        /// <summary>
        /// Deletes, rather than replaces, the characters from Path.GetInvalidPathChars that are not
        /// in the pattern string, and only in the file name part; the directory is kept as is. A
        /// null path gives null.
        /// </summary>
        public static string? RemoveIllegalPathCharsInFileName(string? originPath)
        {
            string niceFileNameInPath = null;

            if (originPath != null)
            {
                var badFileName = Path.GetFileName(originPath);
                var pathDir = Path.GetDirectoryName(originPath);

                var invalidPathChars = Path.GetInvalidPathChars();
                var notAllowedSigns = notAllowedSignsPattern.ToCharArray();

                // Characters that also appear in notAllowedSignsPattern are left for the
                // underscore replacement; only the remaining invalid path characters are removed
                // here.
                var illegalPathCharsToRemove = new string(invalidPathChars.Except(notAllowedSigns).ToArray());
                Regex containsABadCharacter = new Regex(String.Format("[{0}]", Regex.Escape(illegalPathCharsToRemove)));

                var niceFileName = containsABadCharacter.Replace(badFileName, "");
                if (!niceFileName.Equals(badFileName))
                {
                    // Byte lists are logged so that invisible characters removed from the name can
                    // be seen.
                    Logger.Details.Debug($"FilterUtils.{MethodBase.GetCurrentMethod()?.Name} " +
                                         $"event=CHECKPOINT_REMOVE_ILLEGAL_PATH_CHARS " +
                                         $"originDirPath={pathDir} " +
                                         $"niceFileName={niceFileName} " +
                                         $"uglyBytes=[{BytesOfString(badFileName)}] " +
                                         $"niceBytes=[{BytesOfString(niceFileName)}] ");
                }

                niceFileNameInPath = Path.Combine(pathDir, niceFileName);
            }

            return niceFileNameInPath;
        }

        /// <summary>
        /// Comma-separated byte values with no trailing comma. ASCII encoding turns every non-ASCII
        /// character into 63, so "a\tb" gives "97,9,98".
        /// </summary>
        public static string BytesOfString(string s)
        {
            var asAscii = Encoding.ASCII.GetBytes(s);
            StringBuilder result = new StringBuilder();
            var isFirstByte = true;

            foreach (var b in asAscii)
            {
                if (isFirstByte) isFirstByte = false; else result.Append(",");
                result.Append(b.ToString());
            }

            return result.ToString();
        }

        /// <summary>
        /// Native binding to the Windows shell's natural string comparison used by SortFileNames;
        /// it returns a negative, zero or positive int like a normal comparer.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        internal static class SafeNativeMethods
        {
            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
            public static extern int StrCmpLogicalW(string psz1, string psz2);
        }
    }
}
