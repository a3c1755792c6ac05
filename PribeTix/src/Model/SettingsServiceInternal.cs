/*
 * Converts between the stored application settings and the editable settings form model in both
 * directions. After saving, it tells the directory service to apply the new move and final-delete
 * choices. LoadFromSettings reads the current settings into a new model and turns single flags
 * into paired radio choices; SaveToSettings does the reverse, building a new EditableSettings and
 * storing it. Both methods log and swallow every exception, so callers never see a failure. A
 * failed load returns a model filled only up to the failing step, and a failed save may leave the
 * changes applied only in part.
 */
#region Usings

using System;
using System.Reflection;

#endregion

namespace PribeTix.Model
{
    public class SettingsServiceInternal : ISettingsServiceInternal
    {
        private readonly ISettingsService _settingsService;
        private readonly IDirectoryService _directoryService;

        public SettingsServiceInternal(ISettingsService settingsService, IDirectoryService directoryService)
        {
            _settingsService = settingsService;
            _directoryService = directoryService;
        }

        public SettingsModel LoadFromSettings()
        {
            // Created before the try so that it is returned even when loading fails; if
            // GetSettings returns null, the model keeps its default values.
            var result = new SettingsModel();
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ENTRY");
                var settingsFromMemory = _settingsService.GetSettings();
                if (settingsFromMemory != null)
                {
                    result.MoveAfterUpload = settingsFromMemory.MoveFinal;
                    // Move and delete form a radio pair: exactly one of them is true, and both
                    // come from the single MoveFinal flag.
                    result.DeleteAfterUpload = !settingsFromMemory.MoveFinal;
                    // Both directory fields on the form are filled from the same stored
                    // FinalMoveDirectory.
                    result.MoveAfterUploadDirectory = settingsFromMemory.FinalMoveDirectory;
                    result.FinalDelete = settingsFromMemory.FinalDelete;
                    result.UseProxy = settingsFromMemory.UseProxy;
                    result.ProxyPort = settingsFromMemory.ProxyPort;
                    result.ProxyAddress = settingsFromMemory.ProxyAddress;
                    result.ProxyName = settingsFromMemory.ProxyName;
                    result.ProxyPassword = settingsFromMemory.ProxyPassword;
                    result.FinalDelete = settingsFromMemory.FinalDelete;
                    // The form edits the day count as text; SaveToSettings parses it back into a
                    // number.
                    result.FinalDeleteAfterDays = settingsFromMemory.FinalDeleteAfterDays.ToString();
                    result.FinalMoveDirectory = settingsFromMemory.FinalMoveDirectory;
                    result.BaseDirectory = settingsFromMemory.BaseDirectory;
                    result.KeepOrderOfFiles = settingsFromMemory.KeepOrderOfFiles;
                    // Filename and date ordering are also a pair, both derived from
                    // OrderFilesByDate.
                    result.OrderFilesByFilename = !settingsFromMemory.OrderFilesByDate;
                    result.OrderFilesByDate = settingsFromMemory.OrderFilesByDate;
                    result.DirectoryNamingIndex = settingsFromMemory.DirectoryNamingIndex;
                    // Only the custom choice carries a browser name and path; any value other than
                    // the two known ones falls back to the operating system browser.
                    switch (settingsFromMemory.DefaultBrowserRadios)
                    {
                        case UseDefaultBrowser.OperatingSystem:
                            result.SetDefaultBrowserRadioButtonIsChecked = true;
                            break;
                        case UseDefaultBrowser.CustomBrowser:
                            result.CustomBrowserRadioButtonIsChecked = true;
                            result.CustomDefaultBrowserName = settingsFromMemory.DefaultBrowserName;
                            result.CustomDefaultBrowserPath = settingsFromMemory.DefaultBrowserPath;
                            break;
                        default:
                            result.SetDefaultBrowserRadioButtonIsChecked = true;
                            break;
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(e, "Ignored Exception");
            }

            return result;
        }

        public void SaveToSettings(SettingsModel settings)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ENTRY");
                // DeleteAfterUpload, MoveAfterUploadDirectory and OrderFilesByFilename are not
                // read here, because loading rebuilds those paired values from MoveFinal,
                // FinalMoveDirectory and OrderFilesByDate.
                var result = new EditableSettings
                {
                    MoveFinal = settings.MoveAfterUpload,
                    FinalMoveDirectory = settings.FinalMoveDirectory,
                    UseProxy = settings.UseProxy,
                    ProxyAddress = settings.ProxyAddress,
                    ProxyName = settings.ProxyName,
                    ProxyPassword = settings.ProxyPassword,
                    ProxyPort = settings.ProxyPort,
                    FinalDelete = settings.FinalDelete,
                    BaseDirectory = settings.BaseDirectory,
                    KeepOrderOfFiles = settings.KeepOrderOfFiles,
                    OrderFilesByDate = settings.OrderFilesByDate,
                    DirectoryNamingIndex = settings.DirectoryNamingIndex
                };
                if (settings.SetDefaultBrowserRadioButtonIsChecked)
                {
                    result.DefaultBrowserRadios = UseDefaultBrowser.OperatingSystem;
                }

                // This check runs after the operating-system choice, so if both radios are set,
                // the custom browser wins and its name and path are stored.
                if (settings.CustomBrowserRadioButtonIsChecked)
                {
                    result.DefaultBrowserRadios = UseDefaultBrowser.CustomBrowser;
                    result.DefaultBrowserName = settings.CustomDefaultBrowserName;
                    result.DefaultBrowserPath = settings.CustomDefaultBrowserPath;
                }

                // Example: "30" gives 30, and negative text such as "-5" parses and is kept, while
                // text that is not a whole number, such as "abc", falls back to 14 days.
                if (int.TryParse(settings.FinalDeleteAfterDays, out var days))
                {
                    result.FinalDeleteAfterDays = days;
                }
                else
                {
                    result.FinalDeleteAfterDays = 14;
                }

                // The settings are stored before the directory service is told of the change, and
                // the refresh uses the same MoveFinal and directory just saved; if SetSettings
                // throws, neither directory call runs.
                _settingsService.SetSettings(result);
                _directoryService.RefreshMoveFinal(result.MoveFinal, result.FinalMoveDirectory);
                // Lets the directory service start or stop the final delete task once the new
                // settings are stored.
                _directoryService.TryStartOrStopLongRunningFinalDeleteTask();
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name +
                                     " event=METHOD_ABORT behaviour=IGNORE");
                // The exception is not rethrown, so a caller cannot tell that the save did not
                // complete.
                Logger.Details.Error(e, "Ignored Exception");
            }
        }
    }
}
