using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
        private readonly string _dir = Directory.CreateTempSubdirectory("windows").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void Creating_the_folders_of_two_chosen_clients_adds_them_to_the_repository_and_to_disk()
        {
            var settings = new SettingsService();
            settings.GetSettings().BaseDirectory = _dir;
            // A saved repository is set up by the main window's view model; without it the wizard starts from a new one.
            Directory.CreateDirectory(AppDataService.DataDirectory);
            File.Delete(AppDataService.RepositoryFile);
            File.Delete(AppDataService.LastReadableRepositoryFile);
            var appData = new AppDataService(new DcoUploadServiceMock(null), settings, null);
            appData.Initialize();
            var options = Options.Create(new AppSettings { DocTypesCacheValidityTimeSpanSeconds = 60 });
            var dco = new DcoUploadServiceInsistent(new DcoUploadServiceMock(options), options.Value, new StaticUploadFlowControllerService(options), new DocumentTypeCacheService(options));
            var wizard = new CreateDirectoryNavigationWindowViewModel(dco, appData);
            var chosen = wizard.CurrentViewModel.Model.CompanyItems.Where(c => c.ClientName is "Musterholz GmbH" or "Test SD").ToList();
            chosen.ForEach(c => c.IsSelectedInternal = true);

            wizard.CreateDirectories();

            foreach (var company in chosen)
            {
                var folder = appData.DocumentRepository.ClientFolders.Single(f => f.Client == company.AssociatedClient);
                Assert.Equal(company.CompanySubItems.Select(s => s.AssociatedDocumentType.Name), folder.DocumentTypeSubfolders.Select(s => s.DocumentType.Name));
                Assert.All(folder.DocumentTypeSubfolders, s => Assert.True(Directory.Exists(s.FullPath)));
                Assert.StartsWith(Path.Combine(_dir, $"{company.ConsultantNr}-{company.ClientNr} {company.ClientName}"), folder.DocumentTypeSubfolders[0].FullPath);
            }
            Assert.False(wizard.DisplayAdjustedFoldernameMessageWindow);
        }

        [Fact]
        public void Settings_saved_through_the_settings_view_model_reach_the_delete_consumers()
        {
            var settings = new SettingsService();
            settings.SetSettings(new EditableSettings { BaseDirectory = _dir, FinalDeleteAfterDays = 14 });
            var options = Options.Create(new AppSettings
            {
                ParallelUploadLimit = 1, ParallelMaxUploadLimit = 1, ParallelUploadLimitOfFilesInZipOrJob = 1, DeleteRetryLimit = 1,
                DeleteRetryTimeSpanSecs = 1, JobDetection = "Fast", ExcludedFileNamesStartWithOneOf = "~", DecompressCodePage = 858
            });
            var directoryService = new DirectoryService(new DcoUploadServiceMock(options), new DriveMappingCacheService(options), options, settings,
                new StaticUploadFlowControllerService(options), null, null);
            directoryService.InitializeAndStartUp(null);
            var viewModel = new SettingsWindowViewModel(new SettingsServiceInternal(settings, directoryService));
            viewModel.LoadFromSettings();
            string archive = Path.Combine(_dir, "archive");

            viewModel.MoveAfterUpload = true;
            viewModel.MoveAfterUploadDirectory = archive;
            viewModel.FinalDelete = true;
            viewModel.FinalDeleteAfterDays = "30";
            viewModel.SaveToSettings();

            var saved = new SettingsService().GetSettings();
            Assert.Equal((true, archive, true, 30), (saved.MoveFinal, saved.FinalMoveDirectory, saved.FinalDelete, saved.FinalDeleteAfterDays));
            foreach (var consumer in new[] { "_firstDeleteConsumer", "_retryDeleteConsumer" })
            {
                object deleteConsumer = typeof(DirectoryService).GetField(consumer, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(directoryService);
                Assert.Equal(archive, typeof(DeleteConsumerBase).GetField("_finalMoveDirectory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(deleteConsumer));
            }
        }

        [Fact]
        public void A_repointed_path_that_is_empty_an_archive_or_already_assigned_is_refused_a_good_one_is_saved()
        {
            var repository = new DocumentRepository(null, _dir, _dir, null, null);
            ClientFolder Folder(string name)
            {
                var folder = new ClientFolder { Parent = repository, AbsolutePathOutsideRepository = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName, DocumentTypeSubfolders = new List<DocumentTypeSubfolder>() };
                repository.ClientFolders.Add(folder);
                return folder;
            }
            var moved = Folder("old");
            var other = Folder("other");
            var archive = Directory.CreateDirectory(Path.Combine(_dir, "1-2-Archiv")).FullName;
            var good = Directory.CreateDirectory(Path.Combine(_dir, "new")).FullName;
            var viewModel = new ModifyDirectoryWindowViewModel();

            string Validate(string path) => viewModel.ValidateFullPath(path, moved.FullPath, true, repository.ClientFolders);

            Assert.Equal(Properties.Resources.ValidationChoosePath, Validate(""));
            Assert.Equal(Properties.Resources.ValidationChoosePath, Validate(Path.Combine(_dir, "missing")));
            Assert.Equal(Properties.Resources.ValidationChoosePathNotArchivPart, Validate(archive));
            Assert.Equal(Properties.Resources.ValidationChoosePathAlreadyAssigned, Validate(other.FullPath));
            Assert.Null(Validate(good));

            viewModel.FullPath = good;
            viewModel.SaveDirItem(new DirectoryItem(moved));
            Assert.Equal(good, moved.FullPath);
        }

        [Fact]
        public void Final_log_lines_are_read_back_by_day_for_the_right_client_and_folder()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Directory.CreateDirectory(Logger.LogDirectory);
            var finalFile = Path.Combine(Logger.LogDirectory, $"final{Guid.NewGuid():N}.log");
            File.WriteAllLines(finalFile, new[]
            {
                "05.03.24 10:11:12.123 INF mandant=77701-88801 category=invoices_received documentName=Rechnungseingang file=a.pdf state=FileDeletedOrMoved",
                "06.03.24 09:00:00.000 INF mandant=77701-88801 category=other_documents documentName=Kasse file=b.pdf state=UploadFailed details=kaputt",
                "06.03.24 09:30:00.000 INF mandant=77701-88802 category=invoices_received documentName=Rechnungseingang file=c.pdf state=FileDeletedOrMoved",
            });
            try
            {
                GroupedLoggingWindowViewModel Load(bool isSubItem, string documentType)
                {
                    var viewModel = new GroupedLoggingWindowViewModel(new GroupedLoggingWindowModel())
                    {
                        ConsultantNr = 77701, ClientNr = 88801, DocumentType = documentType, IsDirectorySubItem = isSubItem
                    };
                    viewModel.LoadFromDocumentStateHistory(new List<Tuple<List<DocumentStateTransition>, string>>());
                    return viewModel;
                }

                var client = Load(false, "");
                Assert.Equal(new[] { "06.03.2024", "05.03.2024" }, client.LoggingLines.Select(l => l.Day));
                Assert.Contains("b.pdf (Kasse)", client.LoggingLines[0].Line);
                Assert.Equal(Resources.Resources.GroupedLoggingValueError, client.LoggingLines[0].State);

                var folder = Load(true, "Rechnungseingang");
                Assert.Equal("05.03.2024", Assert.Single(folder.LoggingLines).Day);
                Assert.Contains("a.pdf", folder.LoggingLines[0].Line);
            }
            finally
            {
                File.Delete(finalFile);
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
