/*
 * Plain data holder for the settings form, with no logic or validation. Text fields such as
 * FinalDeleteAfterDays and ProxyPort are strings as entered, and the file order, directory naming
 * and browser choices are flags and an index.
 */
namespace PribeTix.Model
{
    /// <summary>
    /// The settings form's values; SettingsServiceInternal maps them to and from EditableSettings.
    /// </summary>
    public class SettingsModel
    {
        public bool MoveAfterUpload { get; set; }
        public bool DeleteAfterUpload { get; set; }
        public string MoveAfterUploadDirectory { get; set; }
        public string FinalMoveDirectory { get; set; }
        public bool FinalDelete { get; set; }
        /// <summary>
        /// Holds text, while EditableSettings holds this value as a number (14 by default in
        /// SettingsService), so the mapping converts between the two.
        /// </summary>
        public string FinalDeleteAfterDays { get; set; }
        public bool UseProxy { get; set; }
        public string ProxyPort { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxyName { get; set; }
        public string ProxyPassword { get; set; }
        public string BaseDirectory { get; set; }
        public bool KeepOrderOfFiles { get; set; }
        public bool OrderFilesByFilename { get; set; }
        public bool OrderFilesByDate { get; set; }
        public int DirectoryNamingIndex { get; set; }
        public bool SetDefaultBrowserRadioButtonIsChecked { get; set; }
        public bool CustomBrowserRadioButtonIsChecked { get; set; }
        public string CustomDefaultBrowserName { get; set; }
        public string CustomDefaultBrowserPath { get; set; }
    }
}
