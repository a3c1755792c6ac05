/*
 * Checks for a newer release and either downloads its setup program or records its download
 * address in an install folder under the roaming application data directory.
 * DownloadIfNewVersionIsAvailable and MessageIfNewVersionIsAvailable both skip machines flagged by
 * IsAspOrSmartItClient or IsWTSClient, then compare the release version with the one stored in
 * GALDAVIKNdv.txt, or with the installed version when that file is missing. For a newer release
 * each writes its own file and then the normalized version into GALDAVIKNdv.txt, so they share
 * that marker and a version already recorded by either is not handled again. ClearInstallFolder
 * deletes all three files, so the next check falls back to the installed version. Most public
 * methods log exceptions and carry on instead of throwing.
 */
using Serilog;
using System;
using System.Linq;
using System.Reflection;
using System.Net.Http;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PribeTix.Model.UpdateService
{
    public class UpdateUtil
    {
        /// <summary>
        /// When true, DownloadIfNewVersionIsAvailable writes the download address into the setup
        /// file path instead of fetching it; being static, it affects every caller in the process.
        /// </summary>
        public static bool MockDownload { get; set; } = false;
        
        /// <summary>
        /// One HttpClient with default settings, shared by all downloads for the process lifetime.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Registry value names under ServerVariablen and the strings that mark a match in
        /// IsAspOrSmartItClient; matching ignores case using the current culture.
        /// </summary>
        private const string aioKey = "AIO";
        private const string aioMatchingValue = "Ja";
        private const string spKey = "SecurityPatchgruppe";
        private const string spMatchingValue = "ASP-Produktiv";

        /// <summary>
        /// Environment variable name and the exact value IsWTSClient requires.
        /// </summary>
        public const string dvWTS = "DV_WTS";
        public const string dvWTSValue = "1";

        /// <summary>
        /// True if the key under the WOW6432Node path holds AIO equal to "Ja" or
        /// SecurityPatchgruppe equal to "ASP-Produktiv"; a missing key or missing or non-string
        /// values give false, and an exception is logged and the result found so far is returned.
        /// </summary>
        public static bool IsAspOrSmartItClient()
        {
            bool isAspOrSmartItClient = false;
            Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            try
            {
                // Opened read-only; null means the key does not exist, leaving the result false.
                RegistryKey? torderelServerVariablesRegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\DATEVitm\ServerVariablen", false);
                if (torderelServerVariablesRegistryKey != null)
                {
                    string[] valueNames = torderelServerVariablesRegistryKey.GetValueNames();
                    // Checking GetValueNames first skips absent values; either match suffices, and
                    // the second check never resets a true from the first.
                    if (valueNames.Contains(aioKey))
                    {
                        object? value = torderelServerVariablesRegistryKey.GetValue(aioKey);
                        if (value is string && ((string)value).Equals(aioMatchingValue, StringComparison.CurrentCultureIgnoreCase))
                        {
                            isAspOrSmartItClient = true;
                        }
                    }
                    
                    if (valueNames.Contains(spKey))
                    {
                        object? value = torderelServerVariablesRegistryKey.GetValue(spKey);
                        if (value is string && ((string)value).Equals(spMatchingValue, StringComparison.CurrentCultureIgnoreCase))
                        {
                            isAspOrSmartItClient = true;
                        }
                    }
                }
                
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT isAspOrSmartItClient={isAspOrSmartItClient}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT isAspOrSmartItClient={isAspOrSmartItClient}");
                Logger.Details.Error(ex, "Ignored Exception");
            }

            return isAspOrSmartItClient;
        }

        public static bool IsWTSClient()
        {
            bool isWts = false;

            Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            try
            {
                // Only the exact string "1" counts, compared ordinally; an unset variable gives
                // null, and values like " 1" or "true" give false.
                var dvWTSVariable = Environment.GetEnvironmentVariable(dvWTS);
                if (dvWTSVariable == dvWTSValue)
                {
                    isWts = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT isWTSClient={isWts}");
                Logger.Details.Error(ex, "Ignored Exception");
            }
            Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT isWTSClient={isWts}");

            return isWts;
        }

        /// <summary>
        /// Deletes the version marker, setup program and address file, each only if present; an
        /// exception, such as a locked setup file, stops the remaining deletions and is only
        /// logged.
        /// </summary>
        public static void ClearInstallFolder()
        {
            try
            {
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Built separately in each method here, so this path must stay the same as in the
                // update methods.
                string saveFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"TORDEREL\INSTALL\GALDAVIKNext");

                string normalizedDownloadedVersionFile = Path.Combine(saveFolder, "GALDAVIKNdv.txt");
                Boolean normalizedDownloadedVersionFileExists = File.Exists(normalizedDownloadedVersionFile);
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT_NDV normalizedDownloadedVersionFile={normalizedDownloadedVersionFile} normalizedDownloadedVersionFileExists={normalizedDownloadedVersionFileExists}");
                if (normalizedDownloadedVersionFileExists)
                {
                    File.Delete(normalizedDownloadedVersionFile);
                }

                string setupFile = Path.Combine(saveFolder, "Belegtransfer5.exe");
                Boolean setupFileExists = File.Exists(setupFile);
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT_SETUP setupFile={setupFile} setupFileExists={setupFileExists}");
                if (setupFileExists)
                {
                    File.Delete(setupFile);
                }

                string indicatorFile = Path.Combine(saveFolder, "Belegtransfer5.txt");
                Boolean indicatorFileExists = File.Exists(indicatorFile);
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT_INDICATOR indicatorFile={indicatorFile} indicatorFileExists={indicatorFileExists}");
                if (indicatorFileExists)
                {
                    File.Delete(indicatorFile);
                }
                
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignored Exception");
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
            }
        }

        /// <summary>
        /// Fetches the setup program when the release is newer than the recorded download, or than
        /// normalizedInstalledVersion when no record exists; for example, installed "05-03-12", no
        /// marker, and release "5-4-1", which normalizes to "05-04-01", is newer, so the file is
        /// fetched.
        /// </summary>
        public static void DownloadIfNewVersionIsAvailable(LatestVersionInfo latestVersionInfo, string normalizedInstalledVersion)
        {
            try
            {
                // die Updateversion wird in %appdata%/TORDEREL/INSTALL/GALDAVIKNext unter den Namen GALDAVIKNdv.txt und Belegtransfer5.txt gespeichert.
                string saveFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"TORDEREL\INSTALL\GALDAVIKNext");

                // Both skip checks run before any file is touched, so flagged machines never get a
                // marker or setup file.
                if (IsAspOrSmartItClient())
                {
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_SKIP reason=IsAspOrSmartItClient");
                    return;
                }
                if (IsWTSClient())
                {
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_SKIP reason=IsWTSClient");
                    return;
                }
                var normalizedDownloadedVersionFile = Path.Combine(saveFolder, "GALDAVIKNdv.txt");
                string normalizedDownloadedVersion;
                // Comparing against the last handled version instead of the installed one keeps
                // the same release from being fetched on every check until it is installed.
                if (File.Exists(normalizedDownloadedVersionFile))
                {
                    normalizedDownloadedVersion = File.ReadAllText(normalizedDownloadedVersionFile, Encoding.UTF8);
                }
                else
                {
                    normalizedDownloadedVersion = normalizedInstalledVersion;
                }

                if (IsNewVersion(latestVersionInfo, normalizedDownloadedVersion))
                {
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY");
                    // CreateDirectory also creates missing parent folders.
                    if (!Directory.Exists(saveFolder))
                    {
                        Directory.CreateDirectory(saveFolder);
                    }

                    var setupFile = Path.Combine(saveFolder, "Belegtransfer5.exe");
                    // Both branches target the same path; the mock writes the address as text so
                    // the rest of the flow, marker included, runs without network access.
                    if (MockDownload)
                    {
                        Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=File DownloadUri={latestVersionInfo.DownloadUri} setupFile={setupFile}");
                        File.WriteAllText(setupFile, latestVersionInfo.DownloadUri);
                        Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=File");
                    }
                    else
                    {
                        Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=DownloadFileAsync DownloadUri={latestVersionInfo.DownloadUri} setupFile={setupFile}");
                        // Blocks the calling thread until the download ends;
                        // GetAwaiter().GetResult() rethrows the original exception rather than an
                        // AggregateException, and the outer catch logs it.
                        DownloadFileAsync(latestVersionInfo.DownloadUri, setupFile).GetAwaiter().GetResult();
                        Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=DownloadFileAsync");
                    }
                    // Runs only after the setup file was written, so any failed download leaves
                    // the old marker and the next call retries; NormalizeLatestVersion cannot
                    // throw here because IsNewVersion already normalized the same string.
                    string normalizedVersion = NormalizeLatestVersion(latestVersionInfo.Version);
                    File.WriteAllText(normalizedDownloadedVersionFile, normalizedVersion, Encoding.UTF8);
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                }
                else
                {
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_SKIP reason=NotIsNewVersion");
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Streams the body into pathToSave, creating or overwriting it; the file is created only
        /// after a success status, so an error response leaves an existing setup file as it was,
        /// and exceptions from GetAsync reach the caller.
        /// </summary>
        private static async Task DownloadFileAsync(string fileUrl, string pathToSave)
        {
            HttpResponseMessage response = await HttpClient.GetAsync(fileUrl);
            if (response.IsSuccessStatusCode)
            {
                // await using disposes both streams at the end of the block, so the file is closed
                // before the caller writes the marker.
                await using Stream resultStream = await response.Content.ReadAsStreamAsync();
                await using FileStream fileStream = File.Create(pathToSave);
                await resultStream.CopyToAsync(fileStream);
            }
            else
            {
                Logger.Details.Error($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=NO_SUCCESS result.StatusCode= {(int)response.StatusCode} {response.StatusCode}");
                // Thrown so that GALDAVIKNdv.txt is not written and the next check downloads again.
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Same skip checks and marker logic as DownloadIfNewVersionIsAvailable, but nothing is
        /// fetched: only the release's download address is written to Belegtransfer5.txt.
        /// </summary>
        public static void MessageIfNewVersionIsAvailable(LatestVersionInfo latestVersionInfo, string normalizedInstalledVersion)
        {
            try
            {
                // die Updateversion wird in %appdata%/TORDEREL/INSTALL/GALDAVIKNext unter den Namen GALDAVIKNdv.txt und Belegtransfer5.txt gespeichert.
                string saveFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"TORDEREL\INSTALL\GALDAVIKNext");
                if (IsAspOrSmartItClient())
                {
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_SKIP reason=IsAspOrSmartItClient");
                    return;
                }
                if (IsWTSClient())
                {
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_SKIP reason=IsWTSClient");
                    return;
                }
                var normalizedDownloadedVersionFile = Path.Combine(saveFolder, "GALDAVIKNdv.txt");
                string normalizedDownloadedVersion;
                if (File.Exists(normalizedDownloadedVersionFile))
                {
                    normalizedDownloadedVersion = File.ReadAllText(normalizedDownloadedVersionFile, Encoding.UTF8);
                }
                else
                {
                    normalizedDownloadedVersion = normalizedInstalledVersion;
                }

                if (IsNewVersion(latestVersionInfo, normalizedDownloadedVersion))
                {
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY");
                    if (!Directory.Exists(saveFolder))
                    {
                        Directory.CreateDirectory(saveFolder);
                    }

                    // Despite the variable name, this is the .txt address file that
                    // ClearInstallFolder removes as the indicator file.
                    var setupFile = Path.Combine(saveFolder, "Belegtransfer5.txt");
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO target=File DownloadUri={latestVersionInfo.DownloadUri} setupFile={setupFile}");
                    File.WriteAllText(setupFile, latestVersionInfo.DownloadUri);
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM target=File");

                    string normalizedVersion = NormalizeLatestVersion(latestVersionInfo.Version);
                    File.WriteAllText(normalizedDownloadedVersionFile, normalizedVersion, Encoding.UTF8);
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                }
                else
                {
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_SKIP reason=NotIsNewVersion");
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Splits on '-', parses each part as int and pads it to at least two digits: "5-3-12"
        /// becomes "05-03-12" and "123" stays "123"; a non-numeric or empty part throws
        /// FormatException, and null throws as well, both left to the caller.
        /// </summary>
        public static string NormalizeLatestVersion(string latestVersion)
        {
            return String.Join("-", latestVersion.Split('-').Select(x => int.Parse(x).ToString("D2")));
        }

        /// <summary>
        /// True only when latestVersionInfo and its Version are non-null and the normalized release
        /// compares greater than normalizedInstalledVersion; any exception, such as a non-numeric
        /// release part or a null installed version, is logged and gives false.
        /// </summary>
        public static bool IsNewVersion(LatestVersionInfo latestVersionInfo, string normalizedInstalledVersion)
        {
            try
            {
                var isNewVersion = false;
                if (latestVersionInfo != null)
                {
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY isNewVersion={isNewVersion}");
                    if (latestVersionInfo.Version != null)
                    {
                        var normalizedLatestVersion = NormalizeLatestVersion(latestVersionInfo.Version);
                        Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT normalizedInstalledVersion={normalizedInstalledVersion}");
                        Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT normalizedLatestVersion={normalizedLatestVersion}");
                        if (CompareNormalizedVersions(normalizedInstalledVersion, normalizedLatestVersion) < 0)
                        {
                            isNewVersion = true;
                        }
                    }
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT isNewVersion={isNewVersion}");
                }
                else
                {
                    Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_SKIPPED isNewVersion={isNewVersion}");
                }

                return isNewVersion;
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT isNewVersion=false exception={ex}");
                return false;
            }
        }

        /// <summary>
        /// Compares dash-separated segments as integers, so "05-10" beats "05-09" and "5-3" equals
        /// "05-03"; the first differing segment decides, and when one is a prefix of the other the
        /// longer wins, so "05-03" is less than "05-03-01". If a compared segment is not an
        /// integer, the whole strings are compared with the culture-sensitive string.CompareTo.
        /// </summary>
        public static int CompareNormalizedVersions(string a, string b)
        {
            string[] sa = a.Split('-');
            string[] sb = b.Split('-');
            for (int i = 0; i < Math.Min(sa.Length, sb.Length); i++)
            {
                if (!int.TryParse(sa[i], out int na) || !int.TryParse(sb[i], out int nb))
                {
                    return a.CompareTo(b);
                }
                if (na != nb)
                {
                    return na.CompareTo(nb);
                }
            }
            return sa.Length.CompareTo(sb.Length);
        }

        /// <summary>
        /// True when UpdateType, lowercased with the current culture, contains "more" anywhere;
        /// null info or a null or empty UpdateType gives false.
        /// </summary>
        public static bool IsFurtherRestrictedUpdateAvailable(LatestVersionInfo latestVersionInfo)
        {
            var isAvailable = false;
            Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            if (latestVersionInfo != null
                && !String.IsNullOrEmpty(latestVersionInfo.UpdateType)
                && latestVersionInfo.UpdateType.ToLower().Contains("more"))
            {
                isAvailable = true;
            }
            Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT isAvailable={isAvailable}");
            return isAvailable;
        }

        /// <summary>
        /// Joins the distinct consultant numbers of all client folders that have a client with
        /// commas, so folders with 100, 200, 100 give "100,200"; a null repository or folder list,
        /// or any exception, gives an empty string.
        /// </summary>
        public static string GetAllCsBnrs(DocumentRepository documentRepository)
        {
            string bnrs = String.Empty;
            Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            try
            {
                // The null-conditional chain turns a null repository or folder list into a null
                // array instead of an exception.
                uint[]? uBnrs = documentRepository?.ClientFolders?
                        .Where(f => f.Client != null)
                        .Select(f => f.Client.ConsultantNumber)
                        .Distinct()
                        .ToArray();
                if (uBnrs != null)
                {
                    bnrs = string.Join(",", uBnrs.Select(i => i.ToString()));
                }

                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT bnrs={bnrs}");
            }
            catch (Exception)
            {
                Logger.Details.Debug($"UpdateUtil.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT");
                return bnrs;
            }
            return bnrs;
        }
    }
}
