/*
 * Filters the client list for the third wizard step and drives bulk selection of a client's
 * sub-items. Setting SearchString refilters Model.CompanyItems from the step's full initial list
 * and sets NoCompanyFoundInSearch so the view can show an empty-result hint. A tri-state flag
 * pushes checked or unchecked down to every sub-item of the selected client. The constructor
 * creates the model, so it exists before any search text arrives.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace PribeTix.ViewModel
{
    public class CreateDirectoryThirdStepViewModel : ViewModelBase, ICreateDirectoryViewModel
    {
        public Model.CreateDirectoryModel _model;
        private CompanyItem _selectedCompanyItem;
        /// <summary>
        /// Null stands for the indeterminate state of a tri-state checkbox.
        /// </summary>
        private bool? _companyItemSelectionState;
        private bool _noCompanyFoundInSearch;
        private string _searchString;

        public Model.CreateDirectoryModel Model
        {
            get { return _model; }
            set
            {
                if(_model != value)
                {
                    _model = value;
                    OnPropertyChanged(nameof(Model));
                }
            }
        }

        public CompanyItem SelectedCompanyItem
        {
            get
            {
                return _selectedCompanyItem;
            }
            set
            {
                if(_selectedCompanyItem != value)
                {
                    _selectedCompanyItem = value;
                    OnPropertyChanged(nameof(SelectedCompanyItem));
                }
            }
        }

        public bool? CompanyItemSelectionState
        {
            get { return _companyItemSelectionState; }
            set
            {
                _companyItemSelectionState = value;
                // Null is only stored and announced, leaving sub-items as they are; true or false
                // overwrite IsSelected on every sub-item, so SelectedCompanyItem must be set
                // before a non-null value arrives.
                if(_companyItemSelectionState != null)
                {
                    SelectedCompanyItem.CompanySubItems.ToList().ForEach(comp => comp.IsSelected = _companyItemSelectionState.Value);
                }
                OnPropertyChanged(nameof(CompanyItemSelectionState));
            }
        }

        public bool NoCompanyFoundInSearch
        {
            get { return _noCompanyFoundInSearch; }
            set
            {
                if(_noCompanyFoundInSearch != value)
                {
                    _noCompanyFoundInSearch = value;
                    OnPropertyChanged(nameof(NoCompanyFoundInSearch));
                }
            }
        }

        public string SearchString
        {
            get { return _searchString; }
            set
            {
                // Stored before filtering because TryFilterCompanies reads the field, not the
                // setter's value.
                _searchString = value;

                // While the displayed list is still null no filtering happens; the stored text
                // takes effect on the next change of SearchString.
                if(Model.CompanyItems != null)
                {
                    Model.CompanyItems = TryFilterCompanies();
                }

                OnPropertyChanged(nameof(SearchString));
            }
        }

        public bool IsStaticJobDetection { get; }

        public ICommand CheckBoxCommand { get; private set; }

        public ObservableCollection<CompanyItem> TryFilterCompanies()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");
                ObservableCollection<CompanyItem>? filteredCollection;
                // Always filters from the initial full list, not the current CompanyItems, so
                // widening the text brings entries back; typing "Ma" and then deleting back to "M"
                // shows every name containing "M".
                ObservableCollection<CompanyItem> companyItemsToFilter = Model.InitialCompanyItemsThirdStep;
                if (string.IsNullOrEmpty(_searchString))
                {
                    // Empty or null text hands back the initial collection itself rather than a
                    // filtered copy.
                    filteredCollection = companyItemsToFilter;
                }
                else
                {
                    // Case-insensitive substring match in the current culture; entries with a null
                    // or empty ClientName never match non-empty text.
                    filteredCollection = new ObservableCollection<CompanyItem>(companyItemsToFilter.Where(c => !string.IsNullOrEmpty(c.ClientName) && c.ClientName.IndexOf(_searchString, StringComparison.CurrentCultureIgnoreCase) >= 0));
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
                // A null result compares unequal to zero, so it leaves NoCompanyFoundInSearch
                // false.
                if (filteredCollection?.Count == 0)
                {
                    NoCompanyFoundInSearch = true;
                }
                else
                {
                    NoCompanyFoundInSearch = false;
                }
                return filteredCollection;
            }
            catch (Exception e)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(e, "Rethrown Exception");
                // After logging, the list shown so far is returned, so the SearchString setter
                // keeps it and later searches still filter.
                return Model.CompanyItems;
            }
        }

        /// <summary>
        /// Fixed answers for the wizard frame: this step shows Back, Create Directories and the
        /// directory count, hides Next and Save, and reports page 3.
        /// </summary>
        public bool IsCreateDirectoriesButtonVisible
        {
            get { return true; }
        }

        public bool IsBackButtonVisible
        {
            get { return true; }
        }

        public bool IsNextButtonVisible
        {
            get { return false; }
        }

        public bool IsSaveButtonVisible
        {
            get { return false; }
        }

        public bool IsDirectoryCountVisible
        {
            get { return true; }
        }

        public int PageNumber
        {
            get { return 3; }
        }

        public CreateDirectoryThirdStepViewModel(bool isStaticJobDetection)
        {
            IsStaticJobDetection = isStaticJobDetection;
            Model = new Model.CreateDirectoryModel("ThirdStepModel by c'tor", isStaticJobDetection);
            // A client's check box toggles all its document types; every check box recounts.
            CheckBoxCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<object>(parameter =>
            {
                if (parameter is CompanyItem companyItem) companyItem.IsSelectedInternal = companyItem.IsSelected != true;
                Model.RefreshSinceCompanyItemSelectionChanged();
            });
        }
    }
}
