/*
 * Models one client-folder row in the upload results, linked both ways to its ClientFolder and
 * holding a Details list of sub-rows. Upload outcome flags and existence or access flags for the
 * document system and file system are stored raw but exposed through masking getters: a pending
 * upload hides every existence flag, and a problem found among the sub-rows hides every upload
 * outcome flag. Changes to Details recompute those two sub-row flags, and each setter announces
 * every property whose masked value can shift with it. SortedStatus condenses all of this into a
 * two-digit sort key.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PribeTix.ViewModel;

public class DirectoryItem : INotifyPropertyChanged
{
    private string _clientName;
    private uint _clientNr;
    private uint _consultantNr;
    private string _folderName;
    private bool _isUploadPending;
    private bool _isUploadWithSuccess;
    private bool _isUploadWithSuccessAny;
    private bool _isUploadWithWarnings;
    private bool _isUploadWithErrors;
    private bool _noDocumentsToUpload;
    private uint _uploadCountWithWarnings;
    private uint _uploadCountWithErrors;
    private uint _uploadCountWithSuccess;
    private bool _doesNotExistInDco;
    private bool _cannotAccessInDco;
    private bool _doesNotExistInFs;
    private bool _cannotAccessInFs;
    private bool _showDetailsErrorDco;
    private bool _showDetailsLinkDeleted;
    private DirectorySubItem _selecteDirectorySubItem;

    public DirectoryItem(Model.ClientFolder clientFolder)
    {
        ClientFolder = clientFolder;
        // Back-reference so code holding the ClientFolder can reach this row; clientFolder must
        // not be null.
        clientFolder.DirectoryItem = this;
        Details = new ObservableCollection<DirectorySubItem>();
        // Only the collection created here is watched; adding or removing sub-rows recomputes
        // ShowDetailsErrorDco and ShowDetailsLinkDeleted.
        Details.CollectionChanged += Details_CollectionChanged;

        // At this point every flag is still false and Details is empty, so both detail flags
        // evaluate to false.
        if (!DoesNotExistInDco && !DoesNotExistInFs)
        {
            ShowDetailsErrorDco = DcoErrorInDetails();
            ShowDetailsLinkDeleted = LinkDeletedInDetails();
        }
    }

    private void Details_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Uses the masked getters, so a folder with a pending upload counts as existing and is
        // recomputed; a folder marked missing keeps its last detail flags.
        if (!DoesNotExistInDco && !DoesNotExistInFs)
        {
            ShowDetailsErrorDco = DcoErrorInDetails();
            ShowDetailsLinkDeleted = LinkDeletedInDetails();
        }
    }

    /// <summary>
    /// True as soon as any sub-row reports it does not exist in the document system; null or empty
    /// Details gives false.
    /// </summary>
    public bool DcoErrorInDetails()
    {
        if (Details != null)
        {
            foreach (var d in Details)
            {
                if (d.DoesNotExistInDco)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same scan for sub-rows missing in the file system, feeding ShowDetailsLinkDeleted.
    /// </summary>
    private bool LinkDeletedInDetails()
    {
        if (Details != null)
        {
            foreach (var d in Details)
            {
                if (d.DoesNotExistInFs)
                    return true;
            }
        }
        return false;
    }

    public Model.ClientFolder ClientFolder { get; }

    public string ClientName
    {
        get => _clientName;
        set
        {
            if (_clientName != value)
            {
                _clientName = value;
                OnPropertyChanged(nameof(ClientName));
            }
        }
    }

    public uint ClientNr
    {
        get => _clientNr;
        set
        {
            if (_clientNr != value)
            {
                _clientNr = value;
                OnPropertyChanged(nameof(ClientNr));
            }
        }
    }

    public uint ConsultantNr
    {
        get => _consultantNr;
        set
        {
            if (_consultantNr != value)
            {
                _consultantNr = value;
                OnPropertyChanged(nameof(ConsultantNr));
            }
        }
    }

    public string FolderName
    {
        get => _folderName;
        set
        {
            if (_folderName != value)
            {
                _folderName = value;
                OnPropertyChanged(nameof(FolderName));
            }
        }
    }

    /// <summary>
    /// Two-digit string so plain string sorting matches numeric order, most severe first: upload
    /// errors, then document-system problems in sub-rows or the folder, warnings, file-system
    /// problems, pending, success, nothing to upload, and "14" when no flag is set. Because the
    /// outcome getters are masked, a row with ShowDetailsErrorDco set skips the error and warning
    /// checks and yields "05". Example: errors and warnings with no success and no detail flags
    /// give "01".
    /// </summary>
    public string SortedStatus
    {
        get
        {
            if (IsUploadWithErrors && IsUploadWithSuccessAny && IsUploadWithWarnings)
                return "00";
            if (IsUploadWithErrors && !IsUploadWithSuccessAny && IsUploadWithWarnings)
                return "01";
            if (IsUploadWithErrors && IsUploadWithSuccessAny && !IsUploadWithWarnings)
                return "02";
            if (IsUploadWithErrors && !IsUploadWithSuccessAny && !IsUploadWithWarnings)
                return "03";
            if (IsUploadWithErrors)
                return "04";
            if (ShowDetailsErrorDco)
                return "05";
            if (DoesNotExistInDco)
                return "06";
            if (IsUploadWithWarnings && IsUploadWithSuccessAny)
                return "07";
            if (IsUploadWithWarnings)
                return "08";
            if (ShowDetailsLinkDeleted)
                return "09";
            if (DoesNotExistInFs)
                return "10";
            if (IsUploadPending)
                return "11";
            if (IsUploadWithSuccess)
                return "12";
            if (NoDocumentsToUpload)
                return "13";

            return "14";
        }
    }
    public bool IsUploadPending
    {
        get => _isUploadPending;
        set
        {
            if (_isUploadPending != value)
            {
                // Pending masks all four existence flags, so their bindings are refreshed together
                // with UploadNotPending.
                _isUploadPending = value;
                OnPropertyChanged(nameof(IsUploadPending));
                OnPropertyChanged(nameof(UploadNotPending));
                OnPropertyChanged(nameof(ShowDetailsLinkDeleted));
                OnPropertyChanged(nameof(DoesNotExistInDco));
                OnPropertyChanged(nameof(CannotAccessInDco));
                OnPropertyChanged(nameof(DoesNotExistInFs));
                OnPropertyChanged(nameof(CannotAccessInFs));
            }
        }
    }

    /// <summary>
    /// Reads the raw field; its change is announced only by the IsUploadPending setter.
    /// </summary>
    public bool UploadNotPending => !_isUploadPending;

    /// <summary>
    /// This getter and the other four outcome getters below read false while either detail flag is
    /// set, whatever was stored; the detail-flag setters re-announce them.
    /// </summary>
    public bool IsUploadWithSuccess
    {
        get => !_showDetailsLinkDeleted && !_showDetailsErrorDco && _isUploadWithSuccess;
        set
        {
            if (_isUploadWithSuccess != value)
            {
                _isUploadWithSuccess = value;
                OnPropertyChanged(nameof(IsUploadWithSuccess));
            }
        }
    }

    public bool IsUploadWithSuccessAny
    {
        get => !_showDetailsLinkDeleted && !_showDetailsErrorDco && _isUploadWithSuccessAny;
        set
        {
            if (_isUploadWithSuccessAny != value)
            {
                _isUploadWithSuccessAny = value;
                OnPropertyChanged(nameof(IsUploadWithSuccessAny));
            }
        }
    }

    public bool IsUploadWithWarnings
    {
        get => !_showDetailsLinkDeleted && !_showDetailsErrorDco && _isUploadWithWarnings;
        set
        {
            if (_isUploadWithWarnings != value)
            {
                _isUploadWithWarnings = value;
                OnPropertyChanged(nameof(IsUploadWithWarnings));
            }
        }
    }

    public bool IsUploadWithErrors
    {
        get => !_showDetailsLinkDeleted && !_showDetailsErrorDco && _isUploadWithErrors;
        set
        {
            if (_isUploadWithErrors != value)
            {
                _isUploadWithErrors = value;
                OnPropertyChanged(nameof(IsUploadWithErrors));
            }
        }
    }

    public bool NoDocumentsToUpload
    {
        get => !_showDetailsLinkDeleted && !_showDetailsErrorDco && _noDocumentsToUpload;
        set
        {
            if (_noDocumentsToUpload != value)
            {
                _noDocumentsToUpload = value;
                OnPropertyChanged(nameof(NoDocumentsToUpload));
            }
        }
    }

    /// <summary>
    /// The counts are stored as given and are neither masked nor tied to the outcome flags.
    /// </summary>
    public uint UploadCountWithWarnings
    {
        get => _uploadCountWithWarnings;
        set
        {
            if (_uploadCountWithWarnings != value)
            {
                _uploadCountWithWarnings = value;
                OnPropertyChanged(nameof(UploadCountWithWarnings));
            }
        }
    }

    public uint UploadCountWithErrors
    {
        get => _uploadCountWithErrors;
        set
        {
            if (_uploadCountWithErrors != value)
            {
                _uploadCountWithErrors = value;
                OnPropertyChanged(nameof(UploadCountWithErrors));
            }
        }
    }

    public uint UploadCountWithSuccess
    {
        get => _uploadCountWithSuccess;
        set
        {
            if (_uploadCountWithSuccess != value)
            {
                _uploadCountWithSuccess = value;
                OnPropertyChanged(nameof(UploadCountWithSuccess));
            }
        }
    }

    /// <summary>
    /// The four existence flags form a priority chain: pending hides all of them, and each is
    /// visible only when every earlier one is false, so at most one reads true. Example: raw
    /// DoesNotExistInDco and CannotAccessInFs both true show DoesNotExistInDco true and
    /// CannotAccessInFs false.
    /// </summary>
    public bool DoesNotExistInDco
    {
        get => !_isUploadPending && _doesNotExistInDco;
        set
        {
            if (_doesNotExistInDco != value)
            {
                _doesNotExistInDco = value;
                // Changing one raw flag can change what the later flags show, so every setter in
                // the chain announces all four.
                OnPropertyChanged(nameof(DoesNotExistInDco));
                OnPropertyChanged(nameof(CannotAccessInDco));
                OnPropertyChanged(nameof(DoesNotExistInFs));
                OnPropertyChanged(nameof(CannotAccessInFs));
            }
        }
    }


    public bool CannotAccessInDco
    {
        get => !_isUploadPending && !_doesNotExistInDco && _cannotAccessInDco;
        set
        {
            if (_cannotAccessInDco != value)
            {
                _cannotAccessInDco = value;
                OnPropertyChanged(nameof(DoesNotExistInDco));
                OnPropertyChanged(nameof(CannotAccessInDco));
                OnPropertyChanged(nameof(DoesNotExistInFs));
                OnPropertyChanged(nameof(CannotAccessInFs));
            }
        }
    }

    public bool DoesNotExistInFs
    {
        get => !_isUploadPending && !_doesNotExistInDco && !_cannotAccessInDco && _doesNotExistInFs;
        set
        {
            if (_doesNotExistInFs != value)
            {
                _doesNotExistInFs = value;
                OnPropertyChanged(nameof(DoesNotExistInDco));
                OnPropertyChanged(nameof(CannotAccessInDco));
                OnPropertyChanged(nameof(DoesNotExistInFs));
                OnPropertyChanged(nameof(CannotAccessInFs));
            }
        }
    }

    public bool CannotAccessInFs
    {
        get => !_isUploadPending && !_doesNotExistInDco && !_cannotAccessInDco && !_doesNotExistInFs && _cannotAccessInFs;
        set
        {
            if (_cannotAccessInFs != value)
            {
                _cannotAccessInFs = value;
                OnPropertyChanged(nameof(DoesNotExistInDco));
                OnPropertyChanged(nameof(CannotAccessInDco));
                OnPropertyChanged(nameof(DoesNotExistInFs));
                OnPropertyChanged(nameof(CannotAccessInFs));
            }
        }
    }

    /// <summary>
    /// Fed by DcoErrorInDetails; it masks the five outcome getters, hence their notifications.
    /// </summary>
    public bool ShowDetailsErrorDco
    {
        get => _showDetailsErrorDco;
        set
        {
            if (_showDetailsErrorDco != value)
            {
                _showDetailsErrorDco = value;
                OnPropertyChanged(nameof(ShowDetailsErrorDco));
                OnPropertyChanged(nameof(IsUploadWithSuccess));
                OnPropertyChanged(nameof(IsUploadWithSuccessAny));
                OnPropertyChanged(nameof(IsUploadWithWarnings));
                OnPropertyChanged(nameof(IsUploadWithErrors));
                OnPropertyChanged(nameof(NoDocumentsToUpload));
            }
        }
    }

    /// <summary>
    /// Fed by LinkDeletedInDetails, with the same masking effect as ShowDetailsErrorDco.
    /// </summary>
    public bool ShowDetailsLinkDeleted
    {
        get => _showDetailsLinkDeleted;
        set
        {
            if (_showDetailsLinkDeleted != value)
            {
                _showDetailsLinkDeleted = value;
                OnPropertyChanged(nameof(ShowDetailsLinkDeleted));
                OnPropertyChanged(nameof(IsUploadWithSuccess));
                OnPropertyChanged(nameof(IsUploadWithSuccessAny));
                OnPropertyChanged(nameof(IsUploadWithWarnings));
                OnPropertyChanged(nameof(IsUploadWithErrors));
                OnPropertyChanged(nameof(NoDocumentsToUpload));
            }
        }
    }

    public DirectorySubItem SelectedDirectorySubItem
    {
        get => _selecteDirectorySubItem;
        set
        {
            if (_selecteDirectorySubItem != value)
            {
                _selecteDirectorySubItem = value;
                OnPropertyChanged(nameof(SelectedDirectorySubItem));
            }
        }
    }
    /// <summary>
    /// Sub-rows scanned by DcoErrorInDetails and LinkDeletedInDetails; a collection assigned
    /// through this setter later is not subscribed to CollectionChanged.
    /// </summary>
    public ObservableCollection<DirectorySubItem> Details { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The name is passed through unchecked; protected internal lets other code in the same
    /// assembly raise notifications for this row.
    /// </summary>
    protected internal void OnPropertyChanged(string propname)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propname));
    }
}
