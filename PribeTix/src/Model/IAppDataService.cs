using PribeTix.ViewModel;

namespace PribeTix.Model
{
    /// <summary>
    /// Loads and saves the document repository and keeps the login state of the document server.
    /// </summary>
    public interface IAppDataService
    {
        /// <summary>
        /// Item1 is the user name, null when logged out; Item2 the reason, e.g. "token-timed-out".
        /// </summary>
        event EventHandler<Tuple<string, string>> CurrentlyLoggedInDcoUserName;

        DocumentRepository DocumentRepository { get; }
        bool? DcoUserIsCurrentlyLoggedIn { get; }
        /// <summary>
        /// The repository file was unreadable and its last readable copy was read instead.
        /// </summary>
        bool LastReadableJsonUsed { get; }

        void Initialize();
        void WriteDocumentRepositoryCarefully(IDirectoryListWindowViewModel directoryListWindowViewModel, bool calledByClosingRoutine = false);
        void TryCancelAllUploadingDocumentsBySilentUpdate();
        bool ReadAndValidateCredential();
        void StartDcoUserLogoutTask(string reason);
    }
}
