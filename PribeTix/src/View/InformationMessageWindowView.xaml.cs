using System;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Navigation;
using PribeTix.Model;
using PribeTix.ViewModel;

namespace PribeTix.View
{
    public partial class InformationMessageWindowView : Window
    {
        private IInformationMessageWindowViewModel _informationMessageWindowViewModel;
        private DirectoryItem _selectedItem;
        private DirectoryItem _selectedDirItem;
        private DirectorySubItem _selectedSubItem;
        private readonly IAppDataService _appDataService;
        private string _initialFullPath;

        /// <summary>
        /// DataContext is set before InitializeComponent so the bindings resolve against the view
        /// model from the start.
        /// </summary>
        public InformationMessageWindowView(IInformationMessageWindowViewModel informationMessageWindowViewModel, IAppDataService appDataService)
        {
            _informationMessageWindowViewModel = informationMessageWindowViewModel;
            _appDataService = appDataService;
            DataContext = informationMessageWindowViewModel;
            InitializeComponent();
        }

        /// <summary>
        /// Passes through to the view model so that the setter raises the change notifications the
        /// icon triggers rely on.
        /// </summary>
        public InformationMessage? InformationMessage
        {
            get => _informationMessageWindowViewModel.InformationMessage;
            set => _informationMessageWindowViewModel.InformationMessage = value;
        }

        /// <summary>
        /// Read by the caller after the window closes; it changes only when OK is pressed with the
        /// checkbox ticked.
        /// </summary>
        public long LastConfirmedMessageId
        {
            get => _informationMessageWindowViewModel.LastConfirmedMessageId;
        }

        /// <summary>
        /// The checkbox is evaluated only on OK; the X button closes without recording the message
        /// as confirmed.
        /// </summary>
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            _informationMessageWindowViewModel.EvaluateDoNotShowMessageAgainCheckBox();
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                // UseShellExecute is needed on .NET 8 to open a URI in the default browser,
                // because it defaults to false there.
                var ps = new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                };
                        
                Process.Start(ps);
                // Marks the navigation handled so the Hyperlink does not also try to navigate
                // inside the window.
                e.Handled = true;
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." +MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }
    }

#if INFO_REPEAT // repeat of Info in LegalWindowView.cs (the built one); kept out of the build
    public class Info
    {
        public string? LegalVersionText { get; set; }
    }
#endif
}
