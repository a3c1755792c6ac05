/*
 * Helper that makes sure a directory exists before it is used, and trims a chosen folder path.
 */
using System;
using System.IO;
using System.Reflection;

namespace PribeTix.Model
{
    public class FileAndDirectoryUtil
    {
        /// <summary>
        /// Returns true if the directory already existed or was created. It returns false when
        /// creation throws, for example for a null, empty or invalid path, after logging the
        /// exception.
        /// </summary>
        public static bool CreateDirectoryIfNotExists(string directoryPath)
        {
            bool exists = false;
            Logger.Details.Debug($"{nameof(FileAndDirectoryUtil)}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    exists = true;
                }
                else
                {
                    Directory.CreateDirectory(directoryPath);
                    exists = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignored Exception");
            }

            Logger.Details.Debug($"{nameof(FileAndDirectoryUtil)}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT exists={exists}");
            return exists;
        }

        /// <summary>
        /// Removes trailing backslashes but keeps a drive root's own, so "C:\Up\\" gives "C:\Up"
        /// and "C:\" stays "C:\" instead of the drive-relative "C:".
        /// </summary>
        public static string TrimTrailingBackslashes(string path)
        {
            var trimmedPath = path.TrimEnd('\\');
            return trimmedPath.EndsWith(':') ? trimmedPath + '\\' : trimmedPath;
        }
    }
}
