/*
 * Holds the state of one document-type folder row: whether the folder exists and is accessible in
 * the Dco and in the file system, and how its last upload went. The four existence and access
 * flags are set through SetFlag, which also raises a change notification for the computed
 * IsUploadPossible, because that property has no field of its own. The upload status, count and
 * folder properties use plain Set, so they never affect IsUploadPossible.
 */
using System.Runtime.CompilerServices;

namespace PribeTix.ViewModel
{
    /// <summary>
    /// One document-type folder row under a DirectoryItem. DocumentTypeSubfolder pushes its
    /// statistics and existence flags into it; uploads are possible only while the folder exists
    /// and is accessible both on disk and on the document server.
    /// </summary>
    public class DirectorySubItem : ViewModelBase
    {
        /// <summary>
        /// These four fields should change only through their properties, so that bound views are
        /// also told that IsUploadPossible has changed.
        /// </summary>
        private bool _doesNotExistInDco;
        private bool _cannotAccessInDco;
        private bool _doesNotExistInFs;
        private bool _cannotAccessInFs;
        private bool _isUploadPending;
        private bool _isUploadWithSuccess;
        private bool _isUploadWithSuccessAny;
        private bool _isUploadWithErrors;
        private bool _isUploadWithWarnings;
        private bool _noDocumentsToUpload;
        private uint _uploadCountWithErrors;
        private uint _uploadCountWithSuccess;
        private uint _uploadCountWithWarnings;
        private string _folderState;
        private string _folderName;
        private bool _folderContainsJob;

        /// <summary>
        /// Plain auto-properties like this one and the three below raise no change notification, so
        /// a change made after binding does not reach the view.
        /// </summary>
        public Model.DocumentTypeSubfolder DocumentTypeSubfolder { get; set; }

        /// <summary>
        /// Name of the document type.
        /// </summary>
        public string DocumentType { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// "create" for a row the user asked to create.
        /// </summary>
        public string Action { get; set; }

        public bool DoesNotExistInDco { get => _doesNotExistInDco; set => SetFlag(ref _doesNotExistInDco, value); }
        public bool CannotAccessInDco { get => _cannotAccessInDco; set => SetFlag(ref _cannotAccessInDco, value); }
        public bool DoesNotExistInFs { get => _doesNotExistInFs; set => SetFlag(ref _doesNotExistInFs, value); }
        public bool CannotAccessInFs { get => _cannotAccessInFs; set => SetFlag(ref _cannotAccessInFs, value); }

        /// <summary>
        /// True only when all four flags are false. For example, CannotAccessInFs = true makes it
        /// false even if the folder exists in both places.
        /// </summary>
        public bool IsUploadPossible => !DoesNotExistInDco && !CannotAccessInDco && !DoesNotExistInFs && !CannotAccessInFs;

        /// <summary>
        /// Set when files were offered while IsUploadPossible was false.
        /// </summary>
        public bool WasUploadImpossible { get; set; }

        /// <summary>
        /// These status properties notify only for themselves and have no bearing on
        /// IsUploadPossible.
        /// </summary>
        public bool IsUploadPending { get => _isUploadPending; set => Set(ref _isUploadPending, value); }
        public bool IsUploadWithSuccess { get => _isUploadWithSuccess; set => Set(ref _isUploadWithSuccess, value); }
        public bool IsUploadWithSuccessAny { get => _isUploadWithSuccessAny; set => Set(ref _isUploadWithSuccessAny, value); }
        public bool IsUploadWithErrors { get => _isUploadWithErrors; set => Set(ref _isUploadWithErrors, value); }
        public bool IsUploadWithWarnings { get => _isUploadWithWarnings; set => Set(ref _isUploadWithWarnings, value); }
        public bool NoDocumentsToUpload { get => _noDocumentsToUpload; set => Set(ref _noDocumentsToUpload, value); }
        public uint UploadCountWithErrors { get => _uploadCountWithErrors; set => Set(ref _uploadCountWithErrors, value); }
        public uint UploadCountWithSuccess { get => _uploadCountWithSuccess; set => Set(ref _uploadCountWithSuccess, value); }
        public uint UploadCountWithWarnings { get => _uploadCountWithWarnings; set => Set(ref _uploadCountWithWarnings, value); }
        public string FolderState { get => _folderState; set => Set(ref _folderState, value); }
        public string FolderName { get => _folderName; set => Set(ref _folderName, value); }
        public bool FolderContainsJob { get => _folderContainsJob; set => Set(ref _folderContainsJob, value); }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, such as DoesNotExistInFs.
        /// IsUploadPossible is then announced on every set, even when the value did not change.
        /// </summary>
        private void SetFlag(ref bool field, bool value, [CallerMemberName] string propertyName = null)
        {
            Set(ref field, value, propertyName);
            OnPropertyChanged(nameof(IsUploadPossible));
        }
    }
}
