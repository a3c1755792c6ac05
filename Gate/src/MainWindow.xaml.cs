/*
 * Chooses between a per-user and a per-machine setup and launches the matching setup program. The
 * constructor reads two registry keys to learn which installation already exists. Choice then
 * checks and locks the radio buttons to match, and the window binds to an Info object whose
 * Message shows the resulting notice. InstallationType_Checked stores the chosen radio button's
 * name in installationType. Button_Clicked reads that name to start the setup executable from the
 * assembly folder, wait for it and shut the application down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using Microsoft.Win32;

namespace Gate
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound as DataContext in the constructor; Choice and InstallationType_Checked overwrite
        /// Message, while Title keeps the value set here.
        /// </summary>
        private Info info = new Info { Message = "Installationsart auswählen!", Title = "TORDEREL Belegtransfer V.5.34 Setup" };
        /// <summary>
        /// Shown when a per-machine installation exists and the per-user option is disabled; the
        /// next string covers the reverse case.
        /// </summary>
        private readonly string _textExistingMachineInstallation = @"Hinweis: Eine Installation für einen Benutzer ist nicht möglich, da bereits eine Installation für alle Benutzer vorhanden ist.";
        private readonly string _textExistingUserInstallation = @"Hinweis: Eine Installation für alle Benutzer ist nicht möglich, da bereits eine Installation für einen Benutzer vorhanden ist.";
        /// <summary>
        /// Set once in the constructor: index 0 of existsInstallations' result feeds the machine
        /// flag, index 1 the user flag.
        /// </summary>
        private bool existsMachineInstallation;
        private bool existsUserInstallation;
        /// <summary>
        /// Holds the Name of the chosen radio button; Choice and Button_Clicked compare it against
        /// these exact strings, so renaming a radio button in the XAML means changing both.
        /// </summary>
        private string installationType; // "radioMachineInstallation" or "radioUserInstallation"
        /// <summary>
        /// Folder of the assembly containing MainWindow; the setup executables are resolved
        /// relative to it.
        /// </summary>
        private string baseDir;

        /// <summary>
        /// MainWindow constructor
        /// </summary>
        public MainWindow()
        {
            try
            {
                // GetCurrentMethod names the constructor ".ctor", so this writes "MainWindow..ctor
                // event=METHOD_ENTRY".
                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // gibt den Pfad des Assemblies von MainWindow zurück
                baseDir = Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(typeof(MainWindow))?.Location);
                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} baseDir ={baseDir}");
                // prüfe installationType
                bool[] installationsFound = existsInstallations();
                // The registry checks run before InitializeComponent; if existsInstallations
                // throws, the catch below swallows it, and the layout, the radio choice and the
                // DataContext are never set up.
                existsMachineInstallation =installationsFound[0];
                existsUserInstallation =installationsFound[1];

                // initialisiere das Layout
                InitializeComponent();

                // initialisiere installationType
                Choice();

                // Assigned after Choice so the bound controls first read the message that Choice
                // selected.
                DataContext = info;

                // Calls the nested exit button's Click, which only writes a "Button.Click" debug
                // line.
                var dlgCfg = new MainDialog();
                dlgCfg.ConfigDialog.ExitButton.Click();

                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                // The exception is logged and dropped, so the window is still created in whatever
                // state it had reached.
                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.GateLog.Error(e, @"Ignored Exception");
            }
        }

        private void Choice()
        {
            Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
            // A machine installation takes precedence: with both flags true, the per-machine radio
            // button is checked, the per-user one is disabled and the second branch never runs.
            if (existsMachineInstallation == true)
            {
                installationType = "radioMachineInstallation";
                radioMachineInstallation.IsChecked = true;
                radioUserInstallation.IsEnabled = false;
                info.Message = _textExistingMachineInstallation;
            }
            else if (existsUserInstallation == true)
            {
                installationType = "radioUserInstallation";
                radioUserInstallation.IsChecked = true;
                radioMachineInstallation.IsEnabled = false;
                info.Message = _textExistingUserInstallation;
            }
            else // neue Installation
            {
                // With no existing installation both options stay enabled and per-user is
                // preselected; this branch does not assign installationType itself.
                radioUserInstallation.IsChecked = true; // "radioUserInstallation"
                info.Message = "Installationsart auswählen!";
            }
            buttonInstall.IsEnabled = true;
            buttonCancel.IsEnabled = true;

            Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT info.Message={info.Message}");
        }

        /// <summary>
        /// Runs when a radio button becomes checked; if that option matches an existing
        /// installation, the locked state from Choice is applied again, with the same machine-first
        /// precedence.
        /// </summary>
        private void InstallationType_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                // Auswahl entspricht einer vorhandenen Installation
                if ((((FrameworkElement)sender).Name == "radioMachineInstallation" && existsMachineInstallation == true) ||
                    (((FrameworkElement)sender).Name == "radioUserInstallation" && existsUserInstallation == true))
                {
                    if (existsMachineInstallation == true)
                    {
                        radioMachineInstallation.IsChecked = true; // "radioMachineInstallation";
                        radioUserInstallation.IsEnabled = false;
                        info.Message = _textExistingMachineInstallation;
                        Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} set info.Message={info.Message}");
                    }
                    else
                    {
                        radioUserInstallation.IsChecked = true; // "radioUserInstallation"
                        radioMachineInstallation.IsEnabled = false;
                        info.Message = _textExistingUserInstallation;
                        Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} set info.Message={info.Message}");
                    }
                }
                // installationType then takes the sender's Name, the value that Button_Clicked
                // switches on.
                buttonInstall.IsEnabled = true;
                buttonCancel.IsEnabled = true;

                // Auswahl übernehmen
                installationType = ((FrameworkElement)sender).Name;

                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT installationType={installationType}");
            }
            catch (Exception ex)
            {
                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.GateLog.Error(ex, @"Ignored Exception");
            }
        }

        /// <summary>
        /// Dispatches on the clicked button's Name: install, repair, deinstall and continue all
        /// launch the setup chosen by installationType, cancel shuts down, and any other name is
        /// logged as an error.
        /// </summary>
        private void Button_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.GateLog.Debug($@"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} - CLICK: {((FrameworkElement)sender).Name}, {installationType}");

                string App;
                string LaunchSetup;
                Process nextProcess;

                switch (((FrameworkElement)sender).Name)
                {
                    // install / repair / deinstall / run
                    case "buttonInstall":
                    case "buttonRepair":
                    case "buttonDeinstall":
                    case "buttonContinue":
                        Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} - Continue {installationType}");
                        nextProcess = new Process();
                        // A null or unrecognized installationType falls to default, logs an error
                        // and leaves the window open.
                        switch (installationType) // radioUserInstallation /radioMachineInstallation
                        {
                            // perUser
                            case "radioUserInstallation":
                                App = @"GALDAVIKSetup.exe";
                                LaunchSetup = Path.Combine(baseDir, App);
                                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} - Call {((FrameworkElement)sender).Name}, {LaunchSetup}");
                                nextProcess.StartInfo.FileName = LaunchSetup;
                                nextProcess.Start();
                                // WaitForExit blocks the UI thread until the setup process ends;
                                // only then does the application shut down.
                                nextProcess.WaitForExit();
                                Application.Current.Shutdown();
                                break;
                            // perMachine
                            case "radioMachineInstallation":
                                App = @"GALDAVIKSetupPerMachine.exe";
                                LaunchSetup = Path.Combine(baseDir, App);
                                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} - Call {((FrameworkElement)sender).Name}, {LaunchSetup}");
                                nextProcess.StartInfo.FileName = LaunchSetup;
                                // The runas verb needs UseShellExecute and asks Windows for
                                // elevation; if Start throws, for example when elevation is
                                // declined, the outer catch logs it and the window stays open.
                                nextProcess.StartInfo.UseShellExecute = true;
                                nextProcess.StartInfo.Verb = "runas";
                                nextProcess.Start();
                                nextProcess.WaitForExit();
                                Application.Current.Shutdown();
                                break;
                            default:
                                Logger.GateLog.Error($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} - unknown installation type: {installationType}");
                                break;
                        }
                        break;
                    // cancel
                    case "buttonCancel":
                        Application.Current.Shutdown();
                        break;
                    default:
                        Logger.GateLog.Error($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} unknown button: {((FrameworkElement)sender).Name}");
                        break;
                }

                Logger.GateLog.Debug($@"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.GateLog.Debug($@"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.GateLog.Error(ex, @"Ignored Exception");
            }
        }

        /// <summary>
        /// Returns two flags: [0] is true when the per-machine key under the 32-bit registry view
        /// has a default value, [1] when the per-user key has one.
        /// </summary>
        public bool[] existsInstallations() {
            try {
                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                string valueName = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\TORDEREL\Belegtransfer next\Product";
                string valueNameUser = @"HKEY_CURRENT_USER\SOFTWARE\TORDEREL\Belegtransfer next\Product";
                // A null value name reads the key's default value; GetValue yields null for a
                // missing key or a missing value, so both count as not installed, while a
                // non-string value makes the cast throw.
                string value = (string)Registry.GetValue(valueName, null, null);
                string valueUser = (string)Registry.GetValue(valueNameUser, null, null);
                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} - REGISTRY:" + "\n\tMaschine:\t" + valueName + "\n=>" + value + "\n\tUser:\t" + valueNameUser + "\n=>" + valueUser);
                bool[] result = new bool[] { (value != null), (valueUser != null) };
                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
                return result;
            } catch (Exception e) {
                Logger.GateLog.Debug($@"{this.GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW_EXCEPTION");
                Logger.GateLog.Error(e, @"Rethrown Exception");
                // Unlike the other methods, this one rethrows, so the constructor's catch decides
                // what happens.
                throw;
            }
        }

        // gibt das Verzeichnis der exe zurück
        public static string GetExecutingDirectoryName()
        {
            // GetEntryAssembly is the started executable rather than this assembly; its CodeBase
            // is a file URI, which LocalPath turns back into a path before the parent folder is
            // taken.
            var location = new Uri(Assembly.GetEntryAssembly().GetName().CodeBase);
            return new FileInfo(location.LocalPath).Directory.FullName;
        }

    } // class MainWindow
} // Namespace Gate
