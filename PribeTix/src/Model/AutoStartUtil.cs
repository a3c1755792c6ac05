/*
 * Manages a shortcut in the Windows Startup folder that launches the program when the user logs
 * on. It can check whether the shortcut exists, delete it, or create it pointing at a launcher
 * executable. All three methods work on the same fixed shortcut path in the current user's Startup
 * folder. Each one logs and swallows any exception, so callers never see a failure and get only a
 * false result or no effect.
 */
using System.Reflection;
using System;
using System.IO;
using IWshRuntimeLibrary;

namespace PribeTix.Model
{
  public class AutoStartUtil
  {
        public enum InstallationType { MachineInstallation, UserInstallation };

        /// <summary>
        /// This is the per-user Startup folder; shortcuts placed here run when that user logs on.
        /// </summary>
        private static readonly string startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        private static readonly string shortcutName = "TORDEREL Belegtransfer V.5.lnk";
        /// <summary>
        /// Computed once when the type loads, and used by all three methods, so renaming the
        /// shortcut changes where every one of them looks.
        /// </summary>
        private static readonly string shortcutAddress = Path.Combine(startupFolder, shortcutName);

        public static bool IsBTTNInAutoStart()
        {
            var result = false;
            try
            {
                Logger.Details.Debug(typeof(AutoStartUtil).Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // Only the presence of the shortcut file counts; its target is not checked. If the
                // check throws, the result stays false.
                result = System.IO.File.Exists(shortcutAddress); 
                Logger.Details.Debug($"{typeof(AutoStartUtil).Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT isInAutoStart={result}");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(typeof(AutoStartUtil).Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT");
                Logger.Details.Error(ex, "Ignored Exception");
            }
            return result;
        }

        public static void RemoveBTTNFromAutoStart()
        {
            try
            {
                Logger.Details.Debug(typeof(AutoStartUtil).Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // File.Delete does not throw when the file is already absent, so removing the
                // shortcut twice has no further effect.
                System.IO.File.Delete(shortcutAddress);
                Logger.Details.Debug(typeof(AutoStartUtil).Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(typeof(AutoStartUtil).Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        public static void AddBTTNToAutoStart(InstallationType installType = InstallationType.UserInstallation)
        {
            try
            {
                Logger.Details.Debug(typeof(AutoStartUtil).Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // The two GetDirectoryName calls climb from the assembly file to the folder above
                // its directory. For ...\App\Main\X.dll this gives ...\App, which is where
                // GALDAVIKStart.exe is expected and which also becomes the shortcut's working
                // directory.
                string currDirectory = 
                    Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetAssembly(typeof(AutoStartUtil)).Location));
                var galdavikLauncherName = "GALDAVIKStart.exe";
                var pathToTargetExecutable = Path.Combine(currDirectory, galdavikLauncherName);

                // The Windows Script Host COM object builds the .lnk, and Save writes it to the
                // Startup folder path.
                WshShellClass wshShell = new WshShellClass();
                var shortCut = (IWshShortcut)wshShell.CreateShortcut(shortcutAddress);
                shortCut.Description = "TORDEREL Belegtransfer V.5";
                shortCut.WorkingDirectory = currDirectory;
                shortCut.TargetPath = pathToTargetExecutable;
                shortCut.Save();
                Logger.Details.Debug(typeof(AutoStartUtil).Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(typeof(AutoStartUtil).Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

  }
}
