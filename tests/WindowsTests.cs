/*
 * Tests several of the smaller windows through their view models, against real models and the file
 * system: the folder-creation wizard, the client search step, checking and saving a repointed
 * client folder, and the grouped log window. xUnit builds a new instance of the class for each
 * test, so each test gets its own temporary directory, which Dispose deletes. The wizard test
 * clears the saved repository files before it starts. The log test switches the current culture
 * and writes a file into the logger's directory, then restores both in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Options;
using PribeTix.Logging;
using PribeTix.Model;
using PribeTix.Model.DCO;
using PribeTix.ViewModel;
using Xunit;

namespace PribeTix.Tests
{
    /// <summary>
    /// The jobs of the smaller windows, through their view models with the real models beneath.
    /// </summary>
    public class WindowsTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary directory whose name starts with "windows". Created folders and
        /// repository paths are rooted here.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("windows").FullName;

        /// <summary>
        /// The delete is recursive, so it also removes the client folders and subfolders the tests
        /// create beneath it.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void Creating_the_folders_of_two_chosen_clients_adds_them_to_the_repository_and_to_disk()
        {
            var settings = new SettingsService();
            // Client folders are created under this base directory, and the path assertion further
            // down depends on it.
            settings.GetSettings().BaseDirectory = _dir;
            // A saved repository is set up by the main window's view model; without it the wizard starts from a new one.
            Directory.CreateDirectory(AppDataService.DataDirectory);
            File.Delete(AppDataService.RepositoryFile);
            File.Delete(AppDataService.LastReadableRepositoryFile);
            // This mock gets null options and is used only as the AppDataService dependency. The
            // wizard uploads through the separately built chain below.
            var appData = new AppDataService(new DcoUploadServiceMock(null), settings, null);
            appData.Initialize();
            // One options instance, with a 60-second document type cache, is shared by the mock,
            // the flow controller and the cache service.
            var options = Options.Create(new AppSettings { DocTypesCacheValidityTimeSpanSeconds = 60 });
            var dco = new DcoUploadServiceInsistent(new DcoUploadServiceMock(options), options.Value, new StaticUploadFlowControllerService(options), new DocumentTypeCacheService(options));
            var wizard = new CreateDirectoryNavigationWindowViewModel(dco, appData);
            // Picks two clients by name from the list the wizard's current step has loaded.
            // Setting IsSelectedInternal marks them for creation.
            var chosen = wizard.CurrentViewModel.Model.CompanyItems.Where(c => c.ClientName is "Musterholz GmbH" or "Test SD").ToList();
            chosen.ForEach(c => c.IsSelectedInternal = true);

            wizard.CreateDirectories();

            foreach (var company in chosen)
            {
                var folder = appData.DocumentRepository.ClientFolders.Single(f => f.Client == company.AssociatedClient);
                // The subfolders must follow the same document types, in the same order, as the
                // company's sub-items.
                Assert.Equal(company.CompanySubItems.Select(s => s.AssociatedDocumentType.Name), folder.DocumentTypeSubfolders.Select(s => s.DocumentType.Name));
                Assert.All(folder.DocumentTypeSubfolders, s => Assert.True(Directory.Exists(s.FullPath)));
                // The folder name takes the form "consultant-client name" directly under the base
                // directory.
                Assert.StartsWith(Path.Combine(_dir, $"{company.ConsultantNr}-{company.ClientNr} {company.ClientName}"), folder.DocumentTypeSubfolders[0].FullPath);
            }
            // None of these folder names needed adjusting, so the wizard has no adjusted-name
            // message to show.
            Assert.False(wizard.DisplayAdjustedFoldernameMessageWindow);
        }

        [Fact]
        public void A_search_before_the_client_list_is_loaded_keeps_the_list()
        {
            // The wizard's step as it stands when loading the clients failed: an empty list and no initial one.
            var step = new CreateDirectoryThirdStepViewModel(false);

            step.SearchString = "Muster";

            // Filtering while nothing is loaded must not replace the list with null.
            Assert.NotNull(step.Model.CompanyItems);
        }

        [Fact]
        public void A_repointed_path_that_is_empty_an_archive_or_already_assigned_is_refused_a_good_one_is_saved()
        {
            var repository = new DocumentRepository(null, _dir, _dir, null, null);
            ClientFolder Folder(string name)
            {
                // Each helper folder gets a real directory on disk and is registered in the
                // repository, so the validation can see it as assigned.
                var folder = new ClientFolder { Parent = repository, AbsolutePathOutsideRepository = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName, DocumentTypeSubfolders = new List<DocumentTypeSubfolder>() };
                repository.ClientFolders.Add(folder);
                return folder;
            }
            var moved = Folder("old");
            var other = Folder("other");
            // The "Archiv" part of this name is what the validation refuses.
            var archive = Directory.CreateDirectory(Path.Combine(_dir, "1-2-Archiv")).FullName;
            var good = Directory.CreateDirectory(Path.Combine(_dir, "new")).FullName;
            var viewModel = new ModifyDirectoryWindowViewModel();

            string Validate(string path) => viewModel.ValidateFullPath(path, moved.FullPath, true, repository.ClientFolders);

            // Four refusal cases are checked: an empty path and a missing directory both ask for a
            // path, the archive folder is refused, and another client folder's path counts as
            // already assigned. Only the new, unused directory passes, returning null.
            Assert.Equal(Properties.Resources.ValidationChoosePath, Validate(""));
            Assert.Equal(Properties.Resources.ValidationChoosePath, Validate(Path.Combine(_dir, "missing")));
            Assert.Equal(Properties.Resources.ValidationChoosePathNotArchivPart, Validate(archive));
            Assert.Equal(Properties.Resources.ValidationChoosePathAlreadyAssigned, Validate(other.FullPath));
            Assert.Null(Validate(good));

            viewModel.FullPath = good;
            // Saving applies the view model's FullPath to the wrapped folder, so the folder now
            // points at the good path.
            viewModel.SaveDirItem(new DirectoryItem(moved));
            Assert.Equal(good, moved.FullPath);
        }

        [Fact]
        public void Final_log_lines_are_read_back_by_day_for_the_right_client_and_folder_and_an_upload_of_the_running_session_once()
        {
            var culture = CultureInfo.CurrentCulture;
            // German culture makes the days read back as dd.MM.yyyy, which is the format the
            // assertions expect.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Directory.CreateDirectory(Logger.LogDirectory);
            // The unique name keeps this file apart from real log files in the same directory.
            var finalFile = Path.Combine(Logger.LogDirectory, $"final{Guid.NewGuid():N}.log");
            File.WriteAllLines(finalFile, new[]
            {
                "05.03.24 10:11:12.123 INF mandant=77701-88801 category=invoices_received documentName=Rechnungseingang file=a.pdf state=FileDeletedOrMoved",
                "06.03.24 09:00:00.000 INF mandant=77701-88801 category=other_documents documentName=Kasse file=b.pdf state=UploadFailed details=kaputt",
                "06.03.24 09:30:00.000 INF mandant=77701-88802 category=invoices_received documentName=Rechnungseingang file=c.pdf state=FileDeletedOrMoved",
                "07.03.24 10:00:01.000 INF mandant=77701-88801 category=invoices_received documentName=Rechnungseingang file=d.pdf state=FileDeletedOrMoved",
            });
            // d.pdf in the running session: queued, its Final line written, then its success recorded.
            var upload = new List<DocumentStateTransition>
            {
                new("d.pdf", DocumentStateTransition.DocumentStateEnum.WaitForUpload) { DateTimeStamp = new DateTime(2024, 3, 7, 10, 0, 0) },
                new("d.pdf", DocumentStateTransition.DocumentStateEnum.UploadSucceeded) { DateTimeStamp = new DateTime(2024, 3, 7, 10, 0, 2) },
            };
            try
            {
                GroupedLoggingWindowViewModel Load(bool isSubItem, string documentType)
                {
                    var viewModel = new GroupedLoggingWindowViewModel(new GroupedLoggingWindowModel())
                    {
                        ConsultantNr = 77701, ClientNr = 88801, DocumentType = documentType, IsDirectorySubItem = isSubItem
                    };
                    // The running session's upload history is passed in with an empty string
                    // beside it.
                    viewModel.LoadFromDocumentStateHistory(new List<Tuple<List<DocumentStateTransition>, string>> { new(upload, "") });
                    return viewModel;
                }

                var client = Load(false, "");
                // Days come newest first. c.pdf is left out because it belongs to client 88802.
                Assert.Equal(new[] { "07.03.2024", "06.03.2024", "05.03.2024" }, client.LoggingLines.Select(l => l.Day));
                // d.pdf has a Final line and an entry in the running session's history, yet it
                // appears only once.
                Assert.Single(client.LoggingLines, l => l.Line.Contains("d.pdf"));
                Assert.Contains("b.pdf (Kasse)", client.LoggingLines[1].Line);
                // The UploadFailed state of b.pdf is shown as an error, and the document name is
                // given in brackets after the file.
                Assert.Equal(Resources.Resources.GroupedLoggingValueError, client.LoggingLines[1].State);

                var folder = Load(true, "Rechnungseingang");
                // Limited to the Rechnungseingang folder, the day 06.03 drops out: b.pdf is Kasse
                // and c.pdf is another client. a.pdf remains on 05.03.
                Assert.Equal(new[] { "07.03.2024", "05.03.2024" }, folder.LoggingLines.Select(l => l.Day));
                Assert.Contains("a.pdf", folder.LoggingLines[1].Line);
            }
            finally
            {
                File.Delete(finalFile);
                // The original culture is restored even when an assertion fails.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
