namespace PribeTix.Model
{
    /// <summary>
    /// Um testbar zu sein, muss der SettingsService injectable sein.
    /// Um injectable zu sein, muss er ein Interface haben.
    /// Dieses Interface ist speziell für den Torderel-Server-Upload benötigt.
    ///  - Tokens
    ///  - Ignore Version
    /// </summary>
    public interface ISettingsServiceInternal
    {
        /// <summary>
        /// Saves only the Torderel-Server-Upload-Part of the Settings.
        /// </summary>
        void SaveToSettings(SettingsModel settings);

        /// <summary>
        /// Reads only the Torderel-Server-Upload-Part of the Settings.
        /// In case no settings could be loaded or were not available yet, the default settings are returned.
        /// </summary>
        SettingsModel LoadFromSettings();
    }
}
