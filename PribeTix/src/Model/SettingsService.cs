/*
 * Holds the user's settings (EditableSettings) and keeps them as JSON, under their snake_case
 * names, in the DATA folder beside the repository and the window properties. The file is read
 * once, on the first GetSettings; a missing or unreadable file gives the defaults. SetSettings
 * replaces the settings in memory and writes the file.
 */
using System.Reflection;
using System.Text.Json;

namespace PribeTix.Model
{
    public class SettingsService : ISettingsService
    {
        private readonly object _lock = new object();
        private EditableSettings _settings;

        /// <summary>
        /// %APPDATA%\TORDEREL\DATEN\BTTnext\DATA\EditableSettings.json
        /// </summary>
        public static string SettingsFile => Path.Combine(AppDataService.DataDirectory, "EditableSettings.json");

        public EditableSettings GetSettings()
        {
            lock (_lock)
            {
                if (_settings == null)
                {
                    try
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY file={SettingsFile}");
                        if (File.Exists(SettingsFile))
                        {
                            _settings = JsonSerializer.Deserialize<EditableSettings>(File.ReadAllText(SettingsFile));
                        }
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT found={_settings != null}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                    // Defaults: delete after upload, archive clean-up after 14 days, client
                    // folders under Documents\Belegtransfer.
                    _settings ??= new EditableSettings
                    {
                        FinalDeleteAfterDays = 14,
                        BaseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Belegtransfer")
                    };
                }
                return _settings;
            }
        }

        public void SetSettings(EditableSettings settings)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY file={SettingsFile}");
                lock (_lock)
                {
                    _settings = settings;
                    Directory.CreateDirectory(AppDataService.DataDirectory);
                    File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings));
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }
    }
}
