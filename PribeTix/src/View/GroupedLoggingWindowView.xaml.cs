/*
 * Shows a client's document state history in a grouped or a flat grid through an injected view
 * model. The owner pushes client data and the history into write-only properties, which forward
 * them to the view model. Every cell link opens its URI in the default browser, and the close
 * button copies the grouping choice back to the owner. Two converters invert a boolean, one into a
 * bool and one into a visibility.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using PribeTix.ViewModel;
using PribeTix.Model;

namespace PribeTix.View
{
    public partial class GroupedLoggingWindowView
    {
        /// <summary>
        /// Set once in the constructor. Every setter checks it for null, so a view built without a
        /// view model ignores all input.
        /// </summary>
        private ILoggingWindowViewModel _loggingWindowViewModel;
        /// <summary>
        /// Reloads the view model only when a different list instance is assigned. Assigning the
        /// same list again after changing its contents does not reload it, and assigning null only
        /// stores null.
        /// </summary>
        public List<Tuple<List<DocumentStateTransition>, string>> DocumentStateHistory
        {
            get => _documentStateHistory;
            set
            {
                if (_documentStateHistory != value)
                {
                    _documentStateHistory = value;
                    if (_loggingWindowViewModel != null && _documentStateHistory != null)
                    {
                        _loggingWindowViewModel.LoadFromDocumentStateHistory(_documentStateHistory);
                    }
                }
            }
        }
        private List<Tuple<List<DocumentStateTransition>, string>> _documentStateHistory;

        /// <summary>
        /// The data context is set before InitializeComponent, so bindings built from the markup
        /// resolve against the view model from the start.
        /// </summary>
        public GroupedLoggingWindowView(ILoggingWindowViewModel loggingWindowViewModel)
        {
            _loggingWindowViewModel = loggingWindowViewModel;
            DataContext = loggingWindowViewModel;

            InitializeComponent();
        }

        /// <summary>
        /// Left empty, but the markup wires it, so removing it also means removing the Initialized
        /// attribute.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
        }

        public string ClientName
        {
            set
            {
                if (_loggingWindowViewModel != null)
                {
                    _loggingWindowViewModel.ClientName = value;
                }
            }
        }

        public uint ClientNr
        {
            set
            {
                if (_loggingWindowViewModel != null)
                {
                    _loggingWindowViewModel.ClientNr = value;
                }
            }
        }

        public uint ConsultantNr
        {
            set
            {
                if (_loggingWindowViewModel != null)
                {
                    _loggingWindowViewModel.ConsultantNr = value;
                }
            }
        }

        public string DocumentType
        {
            set
            {
                if (_loggingWindowViewModel != null)
                {
                    _loggingWindowViewModel.DocumentType = value;
                }
            }
        }

        public string Category
        {
            set
            {
                if (_loggingWindowViewModel != null)
                {
                    _loggingWindowViewModel.Category = value;
                }
            }
        }

        public bool IsDirectorySubItem
        {
            set
            {
                if (_loggingWindowViewModel != null)
                {
                    _loggingWindowViewModel.IsDirectorySubItem = value;
                }
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<DirectorySubItem> Details
        {
            set
            {
                if (_loggingWindowViewModel != null)
                {
                    _loggingWindowViewModel.Details = value;
                }
            }
        }

        /// <summary>
        /// The close button reads this back from the view model, so a change made in this window
        /// reaches the owner.
        /// </summary>
        public bool ShowItemsGrouped
        {
            set
            {
                if (_loggingWindowViewModel != null)
                {
                    _loggingWindowViewModel.ShowItemsGrouped = value;
                }
            }
        }

        /// <summary>
        /// Copies the grouping choice to the owner's view model before closing. A missing owner
        /// ends in a null reference, and an owner or data context of another type ends in an
        /// invalid cast. Both are logged and ignored.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ((DirectoryListWindowViewModel)((DirectoryListWindowView)Owner)?.DataContext)!.ShowProtocolItemsGrouped = _loggingWindowViewModel.ShowItemsGrouped;
            }
            catch (Exception exc)
            {
                // ignore UI exception
                Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                Logger.Details.Error(exc, "Ignored Exception");
            }

            // This call sits outside the try, so the window closes even when the copy fails.
            Close();
        }

        /// <summary>
        /// Shared by all four link columns. The URI comes from the Hyperlink that raised the event,
        /// and a link without a URI throws here and is only logged.
        /// </summary>
        private void hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(((Hyperlink)e.OriginalSource).NavigateUri.AbsoluteUri)
                { UseShellExecute = true });
                e.Handled = true;
                Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception exc)
            {
                Logger.Details.Debug(GetType().Name + "." + System.Reflection.MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE");
                // ignore UI exception
                Logger.Details.Error(exc, "Ignored Exception");
            }
        }
    }

    /// <summary>
    /// One-way converter in which null counts as false, so null gives true and true gives false. A
    /// target type other than bool throws, and a non-boolean value fails the cast.
    /// </summary>
    public class InverseBooleanConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(bool)) { throw new System.InvalidOperationException("The target must be a boolean"); }

            return !(bool)(value ?? false);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }

    /// <summary>
    /// True collapses the element, while false, null or any non-boolean value keeps it visible.
    /// </summary>
    public class InverseBoolToVisConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool && (bool)value)
                return Visibility.Collapsed;
            else
                return Visibility.Visible;
        }

        /// <summary>
        /// Only Visible maps back to false. Hidden, Collapsed or a non-Visibility value give true.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility && (Visibility)value == Visibility.Visible)
                return false;
            else
                return true;
        }
    };
}
