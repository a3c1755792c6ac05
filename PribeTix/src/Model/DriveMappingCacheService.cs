/*
 * Keeps a record of mapped network drive letters and their shares, persisted as JSON, and uses it
 * to reach a path through its share when its drive letter cannot be reached. RefreshAndPersistAll
 * builds the current mappings from the live network drives and carries over remembered mappings
 * that have vanished. It writes the result to the cache file and keeps it in memory as the last
 * written cache. DirectoryExists and DirectoryGetFiles first try the path as given and then fall
 * back to the translated path. TryBuildToughPath returns the translation whenever the cache allows
 * one. Until RefreshAndPersistAll has run once, no translation happens.
 */
using PribeTix;
using PribeTix.Model;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PribeTix.Model
{
    public class DriveMappingCacheService : IDriveMappingCacheService
    {
        /// <summary>
        /// Only ExecutionLimitMsecs is read here, as the limit for time-limited probes.
        /// </summary>
        private readonly AppSettings _appSettings;

        /// <summary>
        /// Win32 call that returns the network name behind a local device name such as "Z:"; zero
        /// means success, and length is the buffer size in characters.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WNetGetConnection([MarshalAs(UnmanagedType.LPTStr)] string localName, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName, ref int length);
        /// <summary>
        /// Null until the first RefreshAndPersistAll; every lookup below reads only this in-memory
        /// copy, never the file.
        /// </summary>
        private DriveMappingCache _lastWrittenCache = null;

        public DriveMappingCacheService(IOptions<AppSettings> appSettings)
        {
            _appSettings = appSettings?.Value;
        }

        /// <summary>
        /// Steps run in order: read the live drives, get the previous cache (from the file only on
        /// the first call, later from memory), merge the previous into the current cache, write the
        /// file, then remember the current cache. With withTimeLimit, each root probe waits at most
        /// ExecutionLimitMsecs and may record null.
        /// </summary>
        public void RefreshAndPersistAll(bool withTimeLimit, string driveMappingCacheFile)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY withTimeLimit={withTimeLimit} driveMappingCacheFile={driveMappingCacheFile}");
            var currentCache = GetCurrentCache(withTimeLimit);
            var previousCache = _lastWrittenCache == null ? ReadPreviousCacheOrNull(driveMappingCacheFile) : _lastWrittenCache;
            if (previousCache != null && currentCache != null)
                CompleteCurrentCacheByPreviousCache(withTimeLimit, currentCache, previousCache);
            WriteCurrentCache(currentCache, driveMappingCacheFile);
            // Set even when writing the file failed, so lookups still use the fresh data.
            _lastWrittenCache = currentCache;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }

        /// <summary>
        /// Adds to currentCache every previous mapping whose drive letter is no longer live,
        /// probing its share again. The previous objects themselves are changed and added, not
        /// copies. Any exception, for example a null list, stops the merge and is logged; entries
        /// added before it stay.
        /// </summary>
        public void CompleteCurrentCacheByPreviousCache(bool withTimeLimit, DriveMappingCache currentCache, DriveMappingCache previousCache)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            try
            {
                previousCache.DriveMappings.ForEach(pdm =>
                {
                    if (!currentCache.DriveMappings.Select(cdm => cdm.LocalName).Contains(pdm.LocalName))
                    {
                        // The probe needs a trailing separator; the stored RemoteName keeps its
                        // original form.
                        var remoteRoot = pdm.RemoteName.EndsWith("\\") ? pdm.RemoteName : pdm.RemoteName + "\\";
                        var starttime = DateTime.Now;
                        var remoteRootExists = withTimeLimit ? DirectoryExistsWithTimeLimit(TimeSpan.FromMilliseconds(_appSettings.ExecutionLimitMsecs), remoteRoot) : Directory.Exists(remoteRoot);
                        var endtime = DateTime.Now;
                        // A vanished letter is recorded as having no local root. This is the state
                        // under which GetRemotePathOrNull will translate paths on that letter.
                        pdm.LocalRootExists = false;
                        pdm.RemoteRootExists = remoteRootExists;
                        pdm.RemoteRootExistsDuration = endtime.Subtract(starttime);
                        currentCache.DriveMappings.Add(pdm);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignored Exception");
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }

        /// <summary>
        /// Replaces the whole cache file with the serialized cache; a failure is logged and
        /// ignored.
        /// </summary>
        private void WriteCurrentCache(DriveMappingCache currentCache, string driveMappingCacheFile)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            try
            {
                var serializeToString = JsonSerializer.Serialize(currentCache);
                File.WriteAllText(driveMappingCacheFile, serializeToString, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignored Exception");
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be read or does not parse, so a first run
        /// or a damaged file starts with no previous cache.
        /// </summary>
        public DriveMappingCache ReadPreviousCacheOrNull(string driveMappingCacheFile)
        {
            DriveMappingCache previousCache = null;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            try
            {
                if (File.Exists(driveMappingCacheFile))
                {
                    var readAllText = File.ReadAllText(driveMappingCacheFile, Encoding.UTF8);
                    previousCache = JsonSerializer.Deserialize<DriveMappingCache>(readAllText);
                }
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignored Exception");
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT previousCacheOk={previousCache != null}");
            return previousCache;
        }

        /// <summary>
        /// Builds mappings only for drives of type Network whose share WNetGetConnection resolves.
        /// If enumeration throws, the mappings collected so far are returned.
        /// </summary>
        private DriveMappingCache GetCurrentCache(bool withTimeLimit)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            var currentCache = new DriveMappingCache()
            {
                DriveMappings = new List<DriveMapping>()
            };
            try
            {
                DriveInfo.GetDrives().ToList().Where(d => d.DriveType == DriveType.Network).ToList().ForEach(nd =>
                {
                    // A drive name such as "Z:\" becomes "Z:", the form WNetGetConnection expects
                    // and the key used in all cache lookups.
                    var localName = nd.Name.Substring(0, 2);
                    var stringBuildSizeInfo = new StringBuilder(512);
                    var length = stringBuildSizeInfo.Capacity;

                    var errorCode = WNetGetConnection(localName, stringBuildSizeInfo, ref length);
                    var executionLimitMsecs = _appSettings.ExecutionLimitMsecs;
                    // Drives whose share cannot be resolved are skipped and get no mapping.
                    if (errorCode == 0)
                    {
                        var remoteName = stringBuildSizeInfo.ToString();
                        // localName is always two characters here, so a separator is always
                        // appended, giving "Z:\".
                        var localPathRoot = localName.EndsWith("\\") ? localName : localName + "\\";
                        var remotePathRoot = remoteName.EndsWith("\\") ? remoteName : remoteName + "\\";

                        var localStarttime = DateTime.Now;
                        // A time-limited probe that does not finish in time yields null, which
                        // lookups treat the same as false.
                        var localRootExists = withTimeLimit ? DirectoryExistsWithTimeLimit(TimeSpan.FromMilliseconds(executionLimitMsecs), localPathRoot) : Directory.Exists(localPathRoot);
                        var localEndtime = DateTime.Now;
                        var remoteStarttime = DateTime.Now;
                        var remoteRootExists = withTimeLimit ? DirectoryExistsWithTimeLimit(TimeSpan.FromMilliseconds(executionLimitMsecs), remotePathRoot) : Directory.Exists(remotePathRoot);
                        var remoteEndtime = DateTime.Now;
                        var driveMapping = new DriveMapping()
                        {
                            LocalName = localName,
                            RemoteName = remoteName,
                            MeteringDateTime = DateTime.Now,
                            LocalRootExists = localRootExists,
                            RemoteRootExists = remoteRootExists,
                            LocalRootExistsDuration = localEndtime.Subtract(localStarttime),
                            RemoteRootExistsDuration = remoteEndtime.Subtract(remoteStarttime)
                        };
                        currentCache.DriveMappings.Add(driveMapping);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Details.Error(ex, "Ignored Exception");
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return currentCache;
        }

        /// <summary>
        /// Precondition: _lastWrittenCache and its list are not null, which GetRemotePathOrNull
        /// checks before calling. Matching uses the first two characters of the root,
        /// case-sensitively.
        /// </summary>
        private bool LocalDirectoryExistsByCache(string localPathRoot)
        {
            var driveMapping = _lastWrittenCache.DriveMappings.FirstOrDefault(cdm => cdm.LocalName.Equals(localPathRoot.Substring(0, 2)));
            // True only when a mapping exists and its flag is true; a missing mapping, false or
            // null all give false.
            return true.Equals(driveMapping?.LocalRootExists);
        }

        private bool RemoteDirectoryExistsByCache(string localPathRoot)
        {
            var driveMapping = _lastWrittenCache.DriveMappings.FirstOrDefault(cdm => cdm.LocalName.Equals(localPathRoot.Substring(0, 2)));
            return true.Equals(driveMapping?.RemoteRootExists);
        }

        /// <summary>
        /// Translates a drive-letter path to its share only when the cache says the local root is
        /// gone and the share exists. Example: "Z:\docs\a.pdf" with mapping "Z:" → "\\srv\share"
        /// becomes "\\srv\share\docs\a.pdf". Otherwise, including for paths whose root is a share,
        /// it returns null.
        /// </summary>
        private string GetRemotePathOrNull(string localPath)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY localPath={localPath}");
            string remotePath = null;
            var localPathRoot = Path.GetPathRoot(localPath);
            if (_lastWrittenCache != null && _lastWrittenCache.DriveMappings != null && !string.IsNullOrEmpty(localPathRoot))
            {
                // A root such as "Z:\" passes; a share root such as "\\srv\share" or a relative
                // root does not.
                var isLocalRoot = localPathRoot.EndsWith(":\\");
                var localDirectoryExists = isLocalRoot && LocalDirectoryExistsByCache(localPathRoot);
                if (isLocalRoot && !localDirectoryExists && RemoteDirectoryExistsByCache(localPathRoot))
                {
                    var driveItem = _lastWrittenCache.DriveMappings.FirstOrDefault(cdm => cdm.LocalName.Equals(localPathRoot.Substring(0, 2)));
                    // Characters after the first three ("Z:\") are appended to the share name with
                    // one separator.
                    remotePath = driveItem?.RemoteName + Path.DirectorySeparatorChar + localPath.Substring(3, localPath.Length - 3);
                }
            }
            var remotePathString = remotePath ?? "null";
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT localPath={localPath} remotePath={remotePathString}");
            return remotePath;
        }

        /// <summary>
        /// Falls back to the translated path only when the given path does not exist.
        /// </summary>
        public bool DirectoryExists(string path)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            bool returnValue = Directory.Exists(path);
            if (!returnValue)
            {
                //try again after translating the path
                var remotePath = GetRemotePathOrNull(path);
                if (remotePath != null)
                {
                    returnValue = Directory.Exists(remotePath);
                }
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return returnValue;
        }

        /// <summary>
        /// Only DirectoryNotFoundException triggers the fallback; other exceptions from the first
        /// call propagate unchanged. If there is no translation, or the translated listing fails,
        /// the caller gets the original DirectoryNotFoundException.
        /// </summary>
        public string[] DirectoryGetFiles(string path)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            string[] result = null;
            try
            {
                result = Directory.GetFiles(path);
            }
            catch (DirectoryNotFoundException dnfex)
            {
                Logger.Details.Error(dnfex, "Catched Exception");
                try
                {
                    //try again after translating the path
                    var remotePath = GetRemotePathOrNull(path);
                    if (remotePath != null)
                    {
                        result = Directory.GetFiles(remotePath);
                    }
                    else
                    {
                        Logger.Details.Error(dnfex, "Rethrown Exception");
                        // This rethrow is caught by the handler below, which throws the original
                        // exception.
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Details.Error(ex, "Rethrown Exception");
                    throw dnfex;
                }
            }
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            return result;
        }

        /// <summary>
        /// Returns the translated path when the cache allows one, else the input unchanged; it does
        /// not check that either path exists.
        /// </summary>
        public string TryBuildToughPath(string path)
        {
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            //try the replacement translation or leave it unchanged
            var toughPath = GetRemotePathOrNull(path) ?? path;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT path={path} toughPath={toughPath}");
            return toughPath;
        }

        /// <summary>
        /// Returns the result of Directory.Exists if it finishes within timeSpan. It returns null
        /// if the check does not finish in time or the task faults.
        /// </summary>
        public static bool? DirectoryExistsWithTimeLimit(TimeSpan timeSpan, string directoryPath)
        {
            bool? directoryExists = null;
            try
            {
                // Wait returns after timeSpan even if the check is still running; the check keeps
                // running in the background.
                Task.Factory.StartNew(() => { directoryExists = Directory.Exists(directoryPath); }).Wait(timeSpan);
                return directoryExists;
            }
            catch (AggregateException)
            {
                return null;
            }
        }
    }
}
