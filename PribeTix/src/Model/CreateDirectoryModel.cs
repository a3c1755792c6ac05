/*
 * Backs the folder-creation window with bindable state: the company list, a tri-state select-all
 * value, the counts of sub-folders to create, and a summary sentence about those counts. Setting
 * the select-all value pushes the choice into every company item and then calls
 * RefreshSinceCompanyItemSelectionChanged. That method re-announces select-all, runs
 * CountSelectedSubCompanies, which updates both counters before SetText builds the sentence, and
 * then runs CountSelectedCompanies for the no-selection flag. The refresh methods are public, so
 * outside callers can start the same recount. Every property raises PropertyChanged so WPF
 * bindings re-read it, and some setters also announce other property names that bindings depend
 * on.
 */
using PribeTix.Annotations;
using PribeTix.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace PribeTix.Model;

public class CreateDirectoryModel : INotifyPropertyChanged
{
    /// <summary>
    /// Holds the cursor that was active before the wait cursor appears for large lists; the
    /// select-all setter's finally block restores it.
    /// </summary>
    private Cursor? _previousCursor;

    private SettingsModel? _settings;
    /// <summary>
    /// Raises PropertyChanged only when the new value differs, so assigning the same settings again
    /// triggers no binding update.
    /// </summary>
    public SettingsModel? Settings
    {
        get => _settings;
        set
        {
            if (_settings != value)
            {
                _settings = value;
                OnPropertyChanged(nameof(Settings));
            }
        }
    }

    private ObservableCollection<CompanyItem>? _companyItems;
    /// <summary>
    /// Unlike Settings, this setter always raises PropertyChanged, even for the same collection.
    /// Replacing the collection does not recount, so counts and text follow only after
    /// RefreshSinceCompanyItemSelectionChanged.
    /// </summary>
    public ObservableCollection<CompanyItem>? CompanyItems
    {
        get => _companyItems;
        set
        {
            _companyItems = value;
            OnPropertyChanged(nameof(CompanyItems));
        }
    }

    private ObservableCollection<CompanyItem>? _initialNotCompleteCompanyItems;
    /// <summary>
    /// This and the next two collections are only stored and announced in this class; nothing here
    /// reads them.
    /// </summary>
    public ObservableCollection<CompanyItem>? InitialNotCompleteCompanyItems
    {
        get => _initialNotCompleteCompanyItems;
        set
        {
            _initialNotCompleteCompanyItems = value;
            OnPropertyChanged(nameof(InitialNotCompleteCompanyItems));
        }
    }

    private ObservableCollection<CompanyItem>? _initialOnlyNotAlreadyCreatedCompanyItems;
    public ObservableCollection<CompanyItem>? InitialOnlyNotAlreadyCreatedCompanyItems
    {
        get => _initialOnlyNotAlreadyCreatedCompanyItems;
        set
        {
            _initialOnlyNotAlreadyCreatedCompanyItems = value;
            OnPropertyChanged(nameof(InitialOnlyNotAlreadyCreatedCompanyItems));
        }
    }

    private ObservableCollection<CompanyItem>? _initialCompanyItemsThirdStep;
    public ObservableCollection<CompanyItem>? InitialCompanyItemsThirdStep
    {
        get => _initialCompanyItemsThirdStep;
        set
        {
            _initialCompanyItemsThirdStep = value;
            OnPropertyChanged(nameof(InitialCompanyItemsThirdStep));
        }
    }

    private readonly string? _whichModel;
    /// <summary>
    /// Picks between the two wordings in SetText: true reports job folders apart from normal
    /// folders, false adds them into one total.
    /// </summary>
    private readonly bool _isStaticJobDetection;

    public CreateDirectoryModel(string whichModel, bool isStaticJobDetection)
    {
        _whichModel = whichModel;
        _isStaticJobDetection = isStaticJobDetection;
        // Starts with an empty collection, so AreAllCompanyItemsSelected reads false rather than
        // null until items are added.
        CompanyItems = new ObservableCollection<CompanyItem>();
    }

    private bool? _areAllCompanyItemsSelected;
    /// <summary>
    /// Tri-state select-all: true when every item is selected, null when some items are selected or
    /// any item is partly selected, and false when none are selected or the list is empty.
    /// </summary>
    public bool? AreAllCompanyItemsSelected
    {
        get
        {
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=METHOD_ENTRY");
            bool? retVal = null;
            // Example: three items with IsSelected true, false, false fail All but pass Any, which
            // gives null; three false items give false. A null list leaves the result null.
            if (CompanyItems != null)
                if (CompanyItems.Count == 0)
                    retVal = false;
                else if (CompanyItems.ToList().All(c => c.IsSelected == true))
                    retVal = true;
                else if (CompanyItems.ToList().Any(c => c.IsSelected == true || c.IsSelected == null))
                    retVal = null;
                else
                    retVal = false;
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=METHOD_EXIT");
            return retVal;
        }

        // A non-null value is copied to every item. A null value is treated as a toggle of the
        // last value this setter stored, so true becomes all-false and false becomes all-true. If
        // nothing has been stored yet the field is null and no item changes.
        set
        {
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=METHOD_ENTRY");
            try
            {
                // Only lists with more than 800 items get the wait cursor. The previous cursor is
                // saved first so the finally block can put it back even if an item update throws.
                if (CompanyItems.Count > 800)
                {
                    _previousCursor = Mouse.OverrideCursor;
                    Mouse.OverrideCursor = Cursors.Wait;
                }

                if (CompanyItems != null)
                {
                    if (value != null)
                    {
                        // ToList iterates a snapshot, so a change to the collection during the
                        // loop cannot break the enumeration.
                        CompanyItems.ToList().ForEach(comp =>
                        {
                            comp.IsSelectedInternal = value;
                        });
                        _areAllCompanyItemsSelected = value;
                    }
                    else if (_areAllCompanyItemsSelected is true)
                    {
                        CompanyItems.ToList().ForEach(comp =>
                        {
                            comp.IsSelectedInternal = false;
                        });
                        _areAllCompanyItemsSelected = false;
                    }
                    else if (_areAllCompanyItemsSelected is false)
                    {
                        CompanyItems.ToList().ForEach(comp =>
                        {
                            comp.IsSelectedInternal = true;
                        });
                        _areAllCompanyItemsSelected = true;
                    }

                    // Recounts once after all items change, not once per item. The getter always
                    // recomputes from the items, so the stored field only remembers the last bulk
                    // choice for the null toggle.
                    RefreshSinceCompanyItemSelectionChanged();
                    OnPropertyChanged(nameof(AreAllCompanyItemsSelected));
                }
            }
            finally
            {
                Mouse.OverrideCursor = _previousCursor;
            }
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                 $"event=METHOD_EXIT");
        }
    }

    private bool _isNoCompanySelected;
    /// <summary>
    /// Also raises a change for LoadingDataGridIsPending, so bindings on that name re-read when
    /// this flag flips.
    /// </summary>
    public bool IsNoCompanySelected
    {
        get => _isNoCompanySelected;
        set
        {
            if (_isNoCompanySelected != value)
            {
                _isNoCompanySelected = value;
                OnPropertyChanged(nameof(IsNoCompanySelected));
                OnPropertyChanged("LoadingDataGridIsPending");
            }
        }
    }

    private int _normalDirectoriesCount;
    /// <summary>
    /// Also announces DirectoriesCountText, but only SetText rebuilds the text; changing the count
    /// alone leaves the old sentence.
    /// </summary>
    public int NormalDirectoriesCount
    {
        get => _normalDirectoriesCount;
        set
        {
            if (_normalDirectoriesCount != value)
            {
                _normalDirectoriesCount = value;
                OnPropertyChanged(nameof(NormalDirectoriesCount));
                OnPropertyChanged(nameof(DirectoriesCountText));
            }
        }
    }

    private int _jobContainingDirectoriesCount;
    /// <summary>
    /// Unlike NormalDirectoriesCount, this does not announce DirectoriesCountText. SetText runs
    /// after both counts in CountSelectedSubCompanies and covers that.
    /// </summary>
    public int JobContainingDirectoriesCount
    {
        get => _jobContainingDirectoriesCount;
        set
        {
            if (_jobContainingDirectoriesCount != value)
            {
                _jobContainingDirectoriesCount = value;
                OnPropertyChanged(nameof(JobContainingDirectoriesCount));
            }
        }
    }

    private string? _directoriesCountText;
    public string? DirectoriesCountText
    {
        get => _directoriesCountText;
        set
        {
            if (_directoriesCountText != value)
            {
                _directoriesCountText = value;
                OnPropertyChanged(nameof(DirectoriesCountText));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void RefreshSinceCompanyItemSelectionChanged()
    {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=METHOD_ENTRY");
        // The select-all getter keeps no cached result, so raising the event is enough for
        // bindings to recompute it from the items.
        OnPropertyChanged(nameof(AreAllCompanyItemsSelected));
        CountSelectedSubCompanies();
        CountSelectedCompanies();
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=METHOD_EXIT");
    }

    public void CountSelectedSubCompanies()
    {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=METHOD_ENTRY");
        // The counters are reset and then summed with +=. Each += that changes the value raises
        // PropertyChanged, and adding zero raises nothing.
        NormalDirectoriesCount = 0;
        JobContainingDirectoriesCount = 0;
        if (CompanyItems != null)
        {
            CompanyItems.ToList().ForEach(comp =>
            {
                if (comp.CompanySubItems != null)
                {
                    // A normal folder counts only when the sub item is selected, is not a job, and
                    // has WasNotAlreadyCreated true. Example: sub items (selected, normal, new),
                    // (selected, normal, existing), (selected, job) and (unselected, job) give
                    // 1 normal and 1 job.
                    int countNormalSelectedSubDirs = comp.CompanySubItems
                        .Where(subComp => subComp.IsSelected && subComp.IsJob is false &&
                                          subComp.WasNotAlreadyCreated is true).ToList().Count();
                    int countJobSelectedSubDirs = comp.CompanySubItems
                        .Where(subComp => subComp.IsSelected && subComp.IsJob).ToList().Count();
                    NormalDirectoriesCount += countNormalSelectedSubDirs;
                    JobContainingDirectoriesCount += countJobSelectedSubDirs;
                }
            });

            // SetText runs only when CompanyItems is not null; with a null list the counters read
            // zero and the text keeps its last value.
            SetText();
        }
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=METHOD_EXIT " +
                             $"NormalDirectoriesCount={NormalDirectoriesCount} " +
                             $"JobContainingDirectoriesCount={JobContainingDirectoriesCount}");
    }

    public void CountSelectedCompanies()
    {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=METHOD_ENTRY");
        // Defaults to true first, so a null list reads as nothing selected.
        IsNoCompanySelected = true;
        if (CompanyItems != null)
        {
            // Counts items whose IsSelected is true or null, so partly selected companies count as
            // selected. The ?? -1 would still leave the flag true, because -1 is not above zero.
            int count = CompanyItems?.ToList().Where(comp => comp.IsSelected != false).Count() ?? -1;
            if (count > 0)
                IsNoCompanySelected = false;
            // Raised even when the flag did not change, so bindings on
            // LoadingDataGridOrNoCompanySelected re-read after every recount.
            OnPropertyChanged("LoadingDataGridOrNoCompanySelected");
        }
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=METHOD_EXIT " +
                             $"IsNoCompanySelected={IsNoCompanySelected}");
    }

    /// <summary>
    /// Builds the summary sentence from localized resource pieces, choosing the singular or plural
    /// form of each piece from the current counts.
    /// </summary>
    private void SetText()
    {
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=METHOD_ENTRY");
        string? retVal;

        // Example with 2 normal and 1 job: Text_1_Plural, 2, Text_2_Plural, Text_3, 1,
        // Text_4_Singular, Text_5_Plural. The first and last pieces are singular only for exactly
        // one normal folder and no jobs.
        if (_isStaticJobDetection)
        {
            if (NormalDirectoriesCount == 1 && JobContainingDirectoriesCount == 0)
                retVal = Resources.CreateDirectoryWindowViewText_1_Singular + " " + NormalDirectoriesCount.ToString() + " ";
            else
                retVal = Resources.CreateDirectoryWindowViewText_1_Plural + " " + NormalDirectoriesCount.ToString() + " ";

            // This piece follows the normal count alone, whatever the job count is.
            if (NormalDirectoriesCount == 1)
                retVal += Resources.CreateDirectoryWindowViewText_2_Singular + " ";
            else
                retVal += Resources.CreateDirectoryWindowViewText_2_Plural + " ";

            // The job part is left out entirely when there are no jobs.
            if (JobContainingDirectoriesCount > 0)
            {
                retVal += Resources.CreateDirectoryWindowViewText_3 + " " + JobContainingDirectoriesCount.ToString() + " ";
                if (JobContainingDirectoriesCount == 1)
                    retVal += Resources.CreateDirectoryWindowViewText_4_Singular + " ";
                else
                    retVal += Resources.CreateDirectoryWindowViewText_4_Plural + " ";
            }

            if (NormalDirectoriesCount == 1 && JobContainingDirectoriesCount == 0)
                retVal += Resources.CreateDirectoryWindowViewText_5_Singular;
            else
                retVal += Resources.CreateDirectoryWindowViewText_5_Plural;
        }
        else
        {
            // Jobs are added into one total here. Example: 0 normal and 0 jobs give 0, which takes
            // the plural forms, as does every total other than 1.
            int normalDirectoriesAndJobContainingDirectoriesCount = NormalDirectoriesCount + JobContainingDirectoriesCount;
            if (normalDirectoriesAndJobContainingDirectoriesCount == 1)
                retVal = Resources.CreateDirectoryWindowViewText_1_Singular + " " + normalDirectoriesAndJobContainingDirectoriesCount.ToString() + " ";
            else
                retVal = Resources.CreateDirectoryWindowViewText_1_Plural + " " + normalDirectoriesAndJobContainingDirectoriesCount.ToString() + " ";

            if (normalDirectoriesAndJobContainingDirectoriesCount == 1)
                retVal += Resources.CreateDirectoryWindowViewText_6_Singular + " ";
            else
                retVal += Resources.CreateDirectoryWindowViewText_6_Plural + " ";

            if (normalDirectoriesAndJobContainingDirectoriesCount == 1)
                retVal += Resources.CreateDirectoryWindowViewText_5_Singular;
            else
                retVal += Resources.CreateDirectoryWindowViewText_5_Plural;
        }

        // The property setter raises PropertyChanged only if the sentence actually changed.
        DirectoriesCountText = retVal;
        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                             $"event=METHOD_EXIT DirectoriesCountText=" + DirectoriesCountText);
    }

    /// <summary>
    /// Only announces HaveAllCompanyItemsJobs and recounts nothing; job counts in the text follow
    /// only after RefreshSinceCompanyItemSelectionChanged.
    /// </summary>
    public void RefreshSinceCompanyItemJobChanged()
    {
        OnPropertyChanged("HaveAllCompanyItemsJobs");
    }
}
