/*
 * Drives the main window's view model end to end, with real services over the upload mock. Each
 * test builds the object graph through Start, which starts the directory pipeline, initializes the
 * app data and then begins loading the saved repository. Tests then poll the view model's state
 * with Wait. SaveRepository runs a first Start to create client folders and write the repository,
 * so the test's own later Start reads it back as a fresh launch would. The constructor clears the
 * repository files in the shared ApplicationData so that no test sees another's saved repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Options;
using PribeTix.Model;
using PribeTix.Model.DCO;
using PribeTix.Model.UpdateService;
using PribeTix.ViewModel;
using Xunit;
using static PribeTix.Model.DocumentInProgress;

namespace PribeTix.Tests
{
    /// <summary>
    /// The main window's view model with the real services, joined as the window joins them; the
    /// client folders lie in a temp folder.
    /// </summary>
    public class MainViewModelTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own temp root and
        /// client folders never collide between tests.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("mainvm").FullName;
        /// <summary>
        /// The one update-service mock lives across every Start in a test, so a value set on it
        /// before Start (as the must-update-date theory does) is what the next graph reports.
        /// </summary>
        private readonly SoftwareUpdateServiceMock _softwareUpdateService = new SoftwareUpdateServiceMock();
        /// <summary>
        /// Each Start reassigns these three fields. After SaveRepository and a second Start they
        /// refer to the reading graph, not the one that wrote the repository.
        /// </summary>
        private AppDataService _appDataService;
        private DcoUploadServiceInsistent _dcoUploadService;
        private DirectoryListWindowViewModel _viewModel;

        public MainViewModelTests()
        {
            // Every test starts without a saved repository in the shared ApplicationData.
            Directory.CreateDirectory(Path.GetDirectoryName(AppDataService.RepositoryFile));
            // Both the repository file and its last readable copy go. A read can fall back to the
            // copy, as the pipeline test of the last readable copy shows, so deleting only the
            // main file could still restore an earlier test's folders.
            File.Delete(AppDataService.RepositoryFile);
            File.Delete(AppDataService.LastReadableRepositoryFile);
        }

        /// <summary>
        /// The window's constructor order: the pipeline starts with the view model, then the
        /// repository is read.
        /// </summary>
        private DirectoryListWindowViewModel Start(bool orderFilesByDate = false)
        {
            // Small limits keep the runs short: two parallel uploads, one-second delete retries
            // (at most two) and a one-second repository-load retry delay.
            var appSettings = Options.Create(new AppSettings
            {
                DecompressCodePage = 858, ParallelUploadLimit = 2, ParallelMaxUploadLimit = 2, ParallelUploadLimitOfFilesInZipOrJob = 2,
                DeleteRetryTimeSpanSecs = 1, DeleteRetryLimit = 2, JobDetection = "Static", ExcludedFileNamesStartWithOneOf = "~.",
                RepoLoadRetryDelayLimit = 1, RepoLoadRetryDelaySecs = 1,
            });
            var settingsService = new SettingsService();
            // The base directory lies under _root while ClientPath puts client folders under
            // _root/clients, outside it. orderFilesByDate goes straight into the settings that
            // decide the order of a send.
            settingsService.SetSettings(new EditableSettings { BaseDirectory = Path.Combine(_root, "base"), FinalDeleteAfterDays = 14, OrderFilesByDate = orderFilesByDate });
            var driveMappingCacheService = new DriveMappingCacheService(appSettings);
            var flowController = new StaticUploadFlowControllerService(appSettings);
            // The insistent service wraps the mock. The same flow-controller instance is handed to
            // it and to DirectoryService, so both share one controller.
            var dcoUploadService = _dcoUploadService = new DcoUploadServiceInsistent(new DcoUploadServiceMock(appSettings), appSettings.Value, flowController, new DocumentTypeCacheService(appSettings));
            _appDataService = new AppDataService(dcoUploadService, settingsService, driveMappingCacheService);
            var directoryService = new DirectoryService(dcoUploadService, driveMappingCacheService, appSettings, settingsService, flowController, _softwareUpdateService, _appDataService);
            _viewModel = new DirectoryListWindowViewModel(directoryService, _appDataService, dcoUploadService, settingsService, driveMappingCacheService, _softwareUpdateService, appSettings);
            // The window's order is kept: the pipeline starts with the view model before the app
            // data is initialized, and only then is loading started. Callers poll for the loaded
            // items rather than expecting them when Start returns.
            directoryService.InitializeAndStartUp(_viewModel);
            _appDataService.Initialize();
            _viewModel.StartTaskLoadingExistingDocumentRepository();
            return _viewModel;
        }

        /// <summary>
        /// Saves a repository with the given client folders (index into the mock's clients), each
        /// with one subfolder of its first document type.
        /// </summary>
        private void SaveRepository(params int[] clients)
        {
            Start();
            // Folders are added only once the background load begun by Start has set the
            // repository's ViewModel.
            Wait(() => _appDataService.DocumentRepository.ViewModel != null);
            Client[] allClients = _dcoUploadService.GetClients();
            foreach (int i in clients)
            {
                Client client = allClients[i];
                string clientPath = Directory.CreateDirectory(ClientPath(i)).FullName;
                ClientFolder clientFolder = _appDataService.DocumentRepository.FindOrAddClientFolder(allClients, client.ConsultantNumber.ToString(), client.ClientNumber.ToString(), clientPath);
                DocumentType[] documentTypes = _dcoUploadService.GetDocumentTypes(client);
                string subfolderPath = Directory.CreateDirectory(Path.Combine(clientPath, "sub")).FullName;
                // Every saved client gets exactly one subfolder named "sub", mapped to its first
                // document type; SubfolderPath relies on that name.
                clientFolder.FindOrAddDocumentTypeSubfolder(documentTypes, documentTypes[0].Name, subfolderPath, false, false, new List<string>());
            }
            // This persists the repository to the ApplicationData file that the next Start loads.
            _appDataService.WriteDocumentRepositoryCarefully(_viewModel);
        }

        /// <summary>
        /// Polls on the calling thread for up to ten seconds while the pipeline works on others,
        /// and fails with "timed out" when the condition never holds.
        /// </summary>
        private static void Wait(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 10000), "timed out");

        /// <summary>
        /// Outside the repository and with a trailing separator: the model cuts relative paths
        /// at backslashes, which on Linux would leave a rooted "/sub".
        /// </summary>
        private string ClientPath(int i) => Path.Combine(_root, "clients", _dcoUploadService.GetClients()[i].Id) + Path.DirectorySeparatorChar;

        private string SubfolderPath(int i) => Path.Combine(ClientPath(i), "sub");

        [Fact]
        public void Loading_a_saved_repository_fills_the_directory_items_and_alerts_a_folder_missing_on_disk()
        {
            SaveRepository(0, 1);
            string missingClient = _dcoUploadService.GetClients()[1].Name;
            // The folder is deleted after the save, so the repository read by the next Start still
            // names a folder that no longer exists on disk.
            Directory.Delete(ClientPath(1), true);

            var viewModel = Start();

            Wait(() => viewModel.DirectoryItems.Count == 2 && viewModel.DirectoryMissingPopupIsOpen);
            Assert.Equal(missingClient, Assert.Single(viewModel.DirItemsToChange).ClientName);
            // Each loaded item carries the single subfolder that SaveRepository created for its
            // client.
            Assert.Single(viewModel.DirectoryItems[0].Details);
        }

        [Fact]
        public void With_observation_on_a_new_file_in_a_client_folder_is_uploaded()
        {
            SaveRepository(0);
            var viewModel = Start();
            Wait(() => viewModel.DirectoryItems.Count == 1);

            // The files are written only after observation starts, so they reach the pipeline as
            // newly appearing files rather than through a send.
            viewModel.StartObservation();
            string file = Path.Combine(SubfolderPath(0), "beleg.pdf");
            File.WriteAllText(file, "beleg");
            File.WriteAllText(Path.Combine(SubfolderPath(0), "beleg2.pdf"), "beleg2");

            // The wait needs both the count and the missing file, because deletion comes after the
            // upload and the count alone can be reached while the file still exists.
            Wait(() => viewModel.DirectoryItems[0].UploadCountWithSuccess == 2 && !File.Exists(file));
            // A later batch starts its progress afresh.
            string later = Path.Combine(SubfolderPath(0), "beleg3.pdf");
            File.WriteAllText(later, "beleg3");
            // The success count adds up per item (2, then 3). Only the progress percentage
            // restarts for the new batch, so here it must merely be a valid percentage.
            Wait(() => viewModel.DirectoryItems[0].UploadCountWithSuccess == 3 && !File.Exists(later));
            Assert.InRange(viewModel.UploadProgressPerCent, 0, 100);
            viewModel.StopObservation();
        }

        [Fact]
        public void With_observation_on_files_cancelled_by_the_user_stay_in_their_folder_and_a_file_that_then_appears_is_sent()
        {
            SaveRepository(0);
            var viewModel = Start();
            Wait(() => viewModel.DirectoryItems.Count == 1 && viewModel.DirectoryItems[0].Details.Count == 1);
            DocumentTypeSubfolder subfolder = viewModel.DirectoryItems[0].Details[0].DocumentTypeSubfolder;
            viewModel.StartObservation();
            string cancelled = Path.Combine(SubfolderPath(0), "cancelled.pdf");
            // Held open, the file's upload fails and waits for its retry, where the cancel meets it.
            using (new FileStream(cancelled, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // DocumentsInProgress stays empty until the file is picked up, hence
                // FirstOrDefault with the null-conditional.
                Wait(() => subfolder.DocumentsInProgress.FirstOrDefault()?.DocumentState == DocumentStateEnum.UploadFailedRecoverable);
                // The stream is closed only after the cancel, so the pending retry cannot upload
                // the file before the cancel reaches it.
                viewModel.TryCancelAllUploadingDocumentsByUser();
            }
            Wait(() => subfolder.DocumentsInProgress[0].DocumentState == DocumentStateEnum.UploadCanceledByUser);

            // Three seconds with the file still present show that a document cancelled by the user
            // is not sent again once its file is free. The following beleg.pdf shows that
            // observation still uploads and removes new files.
            Thread.Sleep(3000);
            Assert.True(File.Exists(cancelled));
            string file = Path.Combine(SubfolderPath(0), "beleg.pdf");
            File.WriteAllText(file, "beleg");
            Wait(() => !File.Exists(file));
            viewModel.StopObservation();
        }

        [Fact]
        public void Sending_one_subfolder_uploads_only_its_files()
        {
            SaveRepository(0, 1);
            var viewModel = Start();
            Wait(() => viewModel.DirectoryItems.Count == 2);
            File.WriteAllText(Path.Combine(SubfolderPath(0), "a.pdf"), "a");
            File.WriteAllText(Path.Combine(SubfolderPath(1), "b.pdf"), "b");

            DirectorySubItem subItem = viewModel.DirectoryItems[0].Details[0];
            // The second client's file is written too, so that the assertions below can show that
            // sending one subfolder leaves other subfolders alone.
            viewModel.TrySendOneDocumentTypeSubfolder(subItem.DocumentTypeSubfolder, new PackagedUploadControlBlock());

            Wait(() => subItem.UploadCountWithSuccess == 1);
            // 0u because the count is unsigned; b.pdf stays on disk because nothing sent it.
            Assert.Equal(0u, viewModel.DirectoryItems[1].Details[0].UploadCountWithSuccess);
            Assert.True(File.Exists(Path.Combine(SubfolderPath(1), "b.pdf")));
        }

        [Fact]
        public void System_and_excluded_files_stay_in_the_folder_and_the_documents_go_in_the_order_of_the_settings()
        {
            SaveRepository(0);
            // by date: the natural name order of the settings' other choice is Windows' own (shlwapi)
            var viewModel = Start(orderFilesByDate: true);
            Wait(() => viewModel.DirectoryItems.Count == 1);
            // "~$brief.docx" starts with "~", which appears in ExcludedFileNamesStartWithOneOf;
            // Thumbs.db and desktop.ini are expected to stay as system files.
            string[] stay = { "Thumbs.db", "desktop.ini", "~$brief.docx" };
            foreach (string name in stay.Append("a.pdf").Append("b.pdf"))
                File.WriteAllText(Path.Combine(SubfolderPath(0), name), name);
            // b.pdf is backdated by an hour, so ordering by date puts it first (sequence number 0)
            // although by name it comes after a.pdf.
            File.SetLastWriteTime(Path.Combine(SubfolderPath(0), "b.pdf"), DateTime.Now.AddHours(-1));

            DirectorySubItem subItem = viewModel.DirectoryItems[0].Details[0];
            viewModel.TrySendOneDocumentTypeSubfolder(subItem.DocumentTypeSubfolder, new PackagedUploadControlBlock());

            // Exactly two uploads: the three files that stay add nothing to the count.
            Wait(() => subItem.UploadCountWithSuccess == 2);
            Assert.Equal(new[] { "b.pdf", "a.pdf" }, subItem.DocumentTypeSubfolder.DocumentsInProgress.OrderBy(d => d.PackagedUploadControlBlock.SequenceNumberInPackage).Select(d => d.FileName));
            Assert.All(stay, name => Assert.True(File.Exists(Path.Combine(SubfolderPath(0), name))));
        }

        [Theory]
        [InlineData("01.01.2020 00:00:00", true)]
        [InlineData("01.01.2099 00:00:00", false)]
        public void A_passed_must_update_date_locks_the_program_and_a_later_one_only_opens_the_notice(string mustUpdateDate, bool exceeded)
        {
            SaveRepository(0);
            // This is set on the shared mock before Start, so the newly built graph's update
            // service reports this date.
            _softwareUpdateService.LatestVersionInfo.MustUpdateDate = mustUpdateDate;
            var viewModel = Start();
            // An installed version far below the mock's latest. It is set before the evaluation
            // below reads it.
            viewModel.NormalizedInstalledVersion = "01-00-00-00";
            Wait(() => viewModel.DirectoryItems.Count == 1);

            viewModel.StartInitialExpiryDateEvaluation();

            // Both cases shade the container. They differ in whether ExpiryDateExceeded is set or
            // one of the two notice popups opens.
            Wait(() => viewModel.ContainerIsShaded);
            Assert.Equal(exceeded, viewModel.ExpiryDateExceeded);
            Assert.Equal(!exceeded, viewModel.ExpiryDateExistsPopupIsOpen || viewModel.ExpiryDateExistsUpdatePotentiallyAvailablePopupIsOpen);
            // An observed folder: with the date passed, a file put into it stays there.
            viewModel.StartObservation();
            string file = Path.Combine(SubfolderPath(0), "beleg.pdf");
            File.WriteAllText(file, "beleg");
            // With the date passed, the file must still exist after five seconds; otherwise it
            // must disappear within them. Comparing SpinUntil's result covers both cases in one
            // assertion.
            Assert.Equal(!exceeded, SpinWait.SpinUntil(() => !File.Exists(file), 5000));
            viewModel.StopObservation();
        }

        [Fact]
        public void Login_and_logout_change_UserIsLoggedIn()
        {
            // No repository is saved first; login works on a freshly started graph.
            var viewModel = Start();

            viewModel.StartTaskUserLogin();
            Wait(() => viewModel.UserIsLoggedIn);
            // Logout is started on the app data service, not the view model, and the view model's
            // flag follows it.
            _appDataService.StartDcoUserLogoutTask("user-logged-out");
            Wait(() => !viewModel.UserIsLoggedIn);
        }
    }
}
