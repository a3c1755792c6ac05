/*
 * Holds the values of the settings window. LoadFromSettings copies the stored settings and the
 * autostart state in; SaveToSettings hands them back to ISettingsServiceInternal, which stores
 * them and applies them to the running pipeline, and adds or removes the autostart shortcut.
 * LoadDefaultBrowser lists the browsers registered with Windows for the custom browser choice.
 * Every setter raises PropertyChanged at once, because the window normalizes a value and reads the
 * bound text box right after.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Win32;
using PribeTix.Model;

namespace PribeTix.ViewModel
{
    /// <summary>
    /// Settings move between the window and the stored settings only through LoadFromSettings and
    /// SaveToSettings; the properties alone change nothing outside this object.
    /// </summary>
    public class SettingsWindowViewModel : ViewModelBase, ISettingsWindowViewModel
    {
        /// <summary>
        /// Used by both LoadFromSettings and SaveToSettings. It is set once in the constructor and
        /// never replaced, and it is not checked, so a null only shows up as an exception on the
        /// first load or save.
        /// </summary>
        private readonly ISettingsServiceInternal _settingsServiceInternal;

        private bool _moveAfterUpload;
        private bool _deleteAfterUpload;
        private string _moveAfterUploadDirectory;
        private bool _finalDelete;
        /// <summary>
        /// Kept as text, the way the bound text box delivers it. Nothing in this class turns it
        /// into a number, so whatever was typed is passed on unchanged.
        /// </summary>
        private string _finalDeleteAfterDays;
        private bool _useProxy;
        private string _proxyName;
        private string _proxyPassword;
        private string _proxyAddress;
        /// <summary>
        /// Like FinalDeleteAfterDays, the port stays a string all the way from the window to
        /// SettingsModel.
        /// </summary>
        private string _proxyPort;
        private bool _keepOrderOfFiles;
        private bool _orderFilesByFilename;
        private bool _orderFilesByDate;
        private bool _autostartEnabled;
        private string _baseDirectory;
        private int _directoryNamingIndex;
        /// <summary>
        /// The two browser flags are separate fields, and LoadFromSettings and SaveToSettings copy
        /// each one on its own.
        /// </summary>
        private bool _setDefaultBrowserRadioButtonIsChecked;
        private bool _customBrowserRadioButtonIsChecked;
        private string _customDefaultBrowserName;
        private string _customDefaultBrowserPath;

        public SettingsWindowViewModel(ISettingsServiceInternal settingsServiceInternal)
        {
            _settingsServiceInternal = settingsServiceInternal;
        }

        /// <summary>
        /// Every setter goes through Set, so assigning an equal value raises no PropertyChanged,
        /// and loading the same settings twice leaves the bindings untouched.
        /// </summary>
        public bool MoveAfterUpload { get => _moveAfterUpload; set => Set(ref _moveAfterUpload, value); }
        public bool DeleteAfterUpload { get => _deleteAfterUpload; set => Set(ref _deleteAfterUpload, value); }
        public string MoveAfterUploadDirectory { get => _moveAfterUploadDirectory; set => Set(ref _moveAfterUploadDirectory, value); }
        public bool FinalDelete { get => _finalDelete; set => Set(ref _finalDelete, value); }
        public string FinalDeleteAfterDays { get => _finalDeleteAfterDays; set => Set(ref _finalDeleteAfterDays, value); }
        public bool UseProxy { get => _useProxy; set => Set(ref _useProxy, value); }
        public string ProxyName { get => _proxyName; set => Set(ref _proxyName, value); }
        public string ProxyPassword { get => _proxyPassword; set => Set(ref _proxyPassword, value); }
        public string ProxyAddress { get => _proxyAddress; set => Set(ref _proxyAddress, value); }
        public string ProxyPort { get => _proxyPort; set => Set(ref _proxyPort, value); }
        public bool KeepOrderOfFiles { get => _keepOrderOfFiles; set => Set(ref _keepOrderOfFiles, value); }
        public bool OrderFilesByFilename { get => _orderFilesByFilename; set => Set(ref _orderFilesByFilename, value); }
        public bool OrderFilesByDate { get => _orderFilesByDate; set => Set(ref _orderFilesByDate, value); }
        public bool AutostartEnabled { get => _autostartEnabled; set => Set(ref _autostartEnabled, value); }
        public string BaseDirectory { get => _baseDirectory; set => Set(ref _baseDirectory, value); }
        public int DirectoryNamingIndex { get => _directoryNamingIndex; set => Set(ref _directoryNamingIndex, value); }

        /// <summary>
        /// The browser choice, named as in SettingsModel: the operating system's browser or the
        /// custom one picked from DefaultBrowsers.
        /// </summary>
        public bool SetDefaultBrowserRadioButtonIsChecked { get => _setDefaultBrowserRadioButtonIsChecked; set => Set(ref _setDefaultBrowserRadioButtonIsChecked, value); }
        public bool CustomBrowserRadioButtonIsChecked { get => _customBrowserRadioButtonIsChecked; set => Set(ref _customBrowserRadioButtonIsChecked, value); }
        /// <summary>
        /// The combo box chooses a browser by its name; the executable of that browser goes with
        /// it.
        /// </summary>
        public string CustomDefaultBrowserName
        {
            get => _customDefaultBrowserName;
            // The name is stored first, even when no browser of that name is listed. Only a listed
            // name also changes the path.
            set
            {
                Set(ref _customDefaultBrowserName, value);
                // The name must match exactly, with case counted, and if two entries share a name
                // the first one added wins. While DefaultBrowsers is empty, for example before
                // LoadDefaultBrowser runs or after it fails, the path keeps its old value.
                var browser = DefaultBrowsers.FirstOrDefault(b => b.Name == value);
                if (browser != null)
                {
                    CustomDefaultBrowserPath = browser.Exe;
                }
            }
        }
        public string CustomDefaultBrowserPath { get => _customDefaultBrowserPath; set => Set(ref _customDefaultBrowserPath, value); }

        /// <summary>
        /// The browsers offered in the combo box, filled by LoadDefaultBrowser.
        /// </summary>
        public ObservableCollection<DefaultBrowser> DefaultBrowsers { get; } = new ObservableCollection<DefaultBrowser>();

        public void LoadFromSettings()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                var settings = _settingsServiceInternal.LoadFromSettings();
                MoveAfterUpload = settings.MoveAfterUpload;
                DeleteAfterUpload = settings.DeleteAfterUpload;
                MoveAfterUploadDirectory = settings.MoveAfterUploadDirectory;
                FinalDelete = settings.FinalDelete;
                FinalDeleteAfterDays = settings.FinalDeleteAfterDays;
                UseProxy = settings.UseProxy;
                ProxyName = settings.ProxyName;
                ProxyPassword = settings.ProxyPassword;
                ProxyAddress = settings.ProxyAddress;
                ProxyPort = settings.ProxyPort;
                KeepOrderOfFiles = settings.KeepOrderOfFiles;
                OrderFilesByFilename = settings.OrderFilesByFilename;
                OrderFilesByDate = settings.OrderFilesByDate;
                BaseDirectory = settings.BaseDirectory;
                DirectoryNamingIndex = settings.DirectoryNamingIndex;
                SetDefaultBrowserRadioButtonIsChecked = settings.SetDefaultBrowserRadioButtonIsChecked;
                CustomBrowserRadioButtonIsChecked = settings.CustomBrowserRadioButtonIsChecked;
                // The name is set before the path because its setter may replace the path with the
                // listed executable. The next line then puts back the stored path, so the pair
                // comes back exactly as it was saved.
                CustomDefaultBrowserName = settings.CustomDefaultBrowserName;
                CustomDefaultBrowserPath = settings.CustomDefaultBrowserPath;
                // The autostart state is not part of the stored settings: it is the shortcut in
                // the Startup folder.
                AutostartEnabled = AutoStartUtil.IsBTTNInAutoStart();
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                // Logged and then rethrown with a bare throw, which keeps the original stack
                // trace. Properties set before the failure keep their new values.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(exception, "Rethrown Exception");
                throw;
            }
        }

        public void SaveToSettings()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // A fresh SettingsModel is built from the current properties. AutostartEnabled is
                // not part of it and is handled after the save.
                var settings = new SettingsModel
                {
                    MoveAfterUpload = MoveAfterUpload,
                    DeleteAfterUpload = DeleteAfterUpload,
                    MoveAfterUploadDirectory = MoveAfterUploadDirectory,
                    // SettingsServiceInternal stores only FinalMoveDirectory, so the folder
                    // edited in the window goes there.
                    FinalMoveDirectory = MoveAfterUploadDirectory,
                    FinalDelete = FinalDelete,
                    FinalDeleteAfterDays = FinalDeleteAfterDays,
                    UseProxy = UseProxy,
                    ProxyName = ProxyName,
                    ProxyPassword = ProxyPassword,
                    ProxyAddress = ProxyAddress,
                    ProxyPort = ProxyPort,
                    KeepOrderOfFiles = KeepOrderOfFiles,
                    OrderFilesByFilename = OrderFilesByFilename,
                    OrderFilesByDate = OrderFilesByDate,
                    BaseDirectory = BaseDirectory,
                    DirectoryNamingIndex = DirectoryNamingIndex,
                    SetDefaultBrowserRadioButtonIsChecked = SetDefaultBrowserRadioButtonIsChecked,
                    CustomBrowserRadioButtonIsChecked = CustomBrowserRadioButtonIsChecked,
                    CustomDefaultBrowserName = CustomDefaultBrowserName,
                    CustomDefaultBrowserPath = CustomDefaultBrowserPath
                };
                // Storing comes before the autostart step, so when this call throws, the shortcut
                // is left as it was.
                _settingsServiceInternal.SaveToSettings(settings);

                if (AutostartEnabled)
                {
                    // The shortcut is added only when none is found, so saving twice with
                    // autostart on adds it once.
                    if (!AutoStartUtil.IsBTTNInAutoStart())
                    {
                        AutoStartUtil.AddBTTNToAutoStart();
                    }
                }
                else
                {
                    // Called whenever autostart is off, whether or not a shortcut exists.
                    AutoStartUtil.RemoveBTTNFromAutoStart();
                }
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                // As in LoadFromSettings, the exception is logged and then rethrown unchanged.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(exception, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Lists the browsers Windows knows under Clients\StartMenuInternet, for the user and for
        /// the machine; each key's default value is the name, its shell\open\command the
        /// executable. Where the registry cannot be read the list stays empty.
        /// </summary>
        public void LoadDefaultBrowser()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // Emptied first so that a second call does not list every browser twice.
                DefaultBrowsers.Clear();
                // The current user's hive is read before the machine's. When both list the same
                // executable, the user's entry is the one kept.
                foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    // Each key is disposed at the end of its loop pass, and a hive without this
                    // key is skipped.
                    using var clients = hive.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet");
                    if (clients == null)
                    {
                        continue;
                    }

                    foreach (var keyName in clients.GetSubKeyNames())
                    {
                        using var browserKey = clients.OpenSubKey(keyName);
                        // If the browser key cannot be opened, commandKey and exe are null and the
                        // check below skips the entry, so browserKey is never null where it is
                        // used further down.
                        using var commandKey = browserKey?.OpenSubKey(@"shell\open\command");
                        // The default value of the command key is the command line, and only
                        // quotes at its two ends are removed. A value of C:\B\b.exe wrapped in
                        // quotes gives C:\B\b.exe, while a command with arguments after the quoted
                        // path keeps them.
                        var exe = (commandKey?.GetValue(null) as string)?.Trim('"');
                        // Empty commands are skipped, and so is an executable already listed, with
                        // case ignored: C:\B\B.EXE after C:\B\b.exe adds nothing.
                        if (string.IsNullOrEmpty(exe) || DefaultBrowsers.Any(b => string.Equals(b.Exe, exe, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            continue;
                        }

                        // The display name is the key's default value, or the key's own name when
                        // that value is absent or not a string.
                        DefaultBrowsers.Add(new DefaultBrowser { Name = browserKey.GetValue(null) as string ?? keyName, Exe = exe });
                    }
                }
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=METHOD_EXIT count={DefaultBrowsers.Count}");
            }
            catch (Exception exception)
            {
                // Not rethrown. The window goes on with the browsers added before the failure,
                // which may be none.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exception, "Ignored Exception");
            }
        }
    }
}
