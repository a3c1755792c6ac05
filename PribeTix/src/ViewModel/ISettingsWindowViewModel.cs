/*
 * Declares the settings view model for handling files after upload, proxy, file order, autostart
 * and folder naming, with LoadFromSettings and SaveToSettings to read and write these values.
 */
namespace PribeTix.ViewModel
{
    public interface ISettingsWindowViewModel
    {
        bool MoveAfterUpload                { get; set; }
        bool DeleteAfterUpload              { get; set; }
        string MoveAfterUploadDirectory     { get; set; }
        bool FinalDelete                    { get; set; }
        /// <summary>
        /// The day count and the proxy port are strings, so parsing and validating them falls to
        /// whoever reads them.
        /// </summary>
        string FinalDeleteAfterDays         { get; set; }
        bool UseProxy                       { get; set; }
        string ProxyName                    { get; set; }
        string ProxyPassword                { get; set; }
        string ProxyAddress                { get; set; }
        string ProxyPort                    { get; set; }
        bool KeepOrderOfFiles               { get; set; }
        bool OrderFilesByFilename           { get; set; }
        bool OrderFilesByDate               { get; set; }
        bool AutostartEnabled               { get; set; }
        string BaseDirectory                { get; set; }
        int DirectoryNamingIndex            { get; set; }
        void LoadFromSettings();
        void SaveToSettings();
        void LoadDefaultBrowser();
    }
}
