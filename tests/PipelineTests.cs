/*
 * Exercises the upload pipeline without the main view model. Pipeline builds the services as
 * DirectoryService joins them, with one client folder holding one "Rechnungseingang" subfolder
 * under a temp root. Transfer writes files there and hands them to TransferImmediate, and each
 * returned DocumentInProgress is followed through its states by polling. Scenarios cover ordered
 * packages, moving to an archive, zip and job uploads, cancelling between chunks, upload and
 * delete retries, and reading the repository back from its file. The retry scenario passes a
 * different upload playlist to the mock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Options;
using PribeTix.Model;
using PribeTix.Model.DCO;
using PribeTix.ViewModel;
using Xunit;
using static PribeTix.Model.DocumentInProgress;

namespace PribeTix.Tests
{
    /// <summary>
    /// Files in a temp client folder travel through DirectoryService as the program joins it:
    /// TransferPoint, the upload consumers, DcoUploadServiceInsistent over DcoUploadServiceMock, the
    /// delete consumers. ApplicationData (settings, repository) points into a temp folder.
    /// </summary>
    public class PipelineTests
    {
        [Fact]
        public void All_plain_files_of_a_large_package_are_uploaded_in_order_and_then_deleted()
        {
            var p = new Pipeline();
            var block = new PackagedUploadControlBlock();
            // Several hundred (the mock admits 500 calls a minute): the first upload ends while later
            // files are still being parked.
            var docs = p.Transfer(block, Enumerable.Range(0, 400).Select(i => $"{i:D3}.pdf").ToArray());
            // The wait holds for up to 20 seconds per document. If it runs out, the message names
            // the stuck file and its state.
            Assert.All(docs, d => Assert.True(p.Wait(d, DocumentStateEnum.FileDeletedOrMoved), $"{d.FileName} {d.DocumentState}"));
            // A later send with the same control block joins the package that was released.
            docs = docs.Concat(p.Transfer(block, "late.pdf")).ToArray();

            Assert.True(p.Wait(docs[^1], DocumentStateEnum.FileDeletedOrMoved), docs[^1].DocumentState.ToString());
            // The 400 first files carry 0 to 399 and late.pdf carries 400, so Range(0, 401) shows
            // that numbering continued across both transfers.
            Assert.Equal(Enumerable.Range(0, 401), docs.Select(d => d.PackagedUploadControlBlock.SequenceNumberInPackage));
            // all with the first one's server id as their sequence id
            Assert.All(docs, d => Assert.Equal("dc-id", d.PackagedUploadControlBlock.DcoGuidOfPackageOrNull));
            Assert.All(docs, d => Assert.False(File.Exists(d.FullPath)));
        }

        [Fact]
        public void Move_after_upload_saved_in_the_settings_window_lands_in_the_archive_under_its_dated_name()
        {
            var p = new Pipeline();
            string archive = Path.Combine(p.Root, "archive");
            // The settings window wraps the pipeline's own SettingsService and DirectoryService,
            // so the saved move setting reaches the running pipeline.
            var settingsWindow = new SettingsWindowViewModel(new SettingsServiceInternal(p.Settings, p.DirectoryService));
            settingsWindow.LoadFromSettings();
            settingsWindow.MoveAfterUpload = true;
            settingsWindow.MoveAfterUploadDirectory = archive;
            settingsWindow.SaveToSettings();
            // A new SettingsService reads the file back, which shows that the save reached disk.
            // The key check pins the property name used in the JSON.
            EditableSettings readBack = new SettingsService().GetSettings();
            Assert.True(readBack.MoveFinal);
            Assert.Equal(archive, readBack.FinalMoveDirectory);
            Assert.Contains("\"final_move_directory\"", File.ReadAllText(SettingsService.SettingsFile));

            var doc = p.Transfer(null, "c.pdf")[0];

            Assert.True(p.Wait(doc, DocumentStateEnum.FileDeletedOrMoved), doc.FurtherDetails);
            // The code joins with backslashes; on Linux the whole rest is one file name.
            string prefix = archive + @"\29115-1-Archiv\Rechnungseingang-Archiv\c-";
            // The moved file lies directly in Root, its name starting with "archive\", so Root is
            // searched. Substring(prefix.Length - 2) keeps the "c-" so the regex sees the whole
            // name: c-, two six-digit groups and .pdf.
            Assert.Matches(@"^c-\d{6}-\d{6}\.pdf$", Directory.GetFiles(p.Root).Single(f => f.StartsWith(prefix)).Substring(prefix.Length - 2));
        }

        [Fact]
        public void Zip_entries_are_uploaded_with_their_code_page_858_names()
        {
            var p = new Pipeline();
            // Zip writes the names in code page 858, the DecompressCodePage the pipeline is given,
            // so the umlauts only come back right if the pipeline decodes with that page.
            p.Zip("scan.zip", "Prüfung.pdf", "Übersicht.pdf");
            var doc = p.Transfer(null, "scan.zip")[0];

            Assert.True(p.Wait(doc, DocumentStateEnum.FileDeletedOrMoved), doc.FurtherDetails);
            Assert.Equal(new[] { "Prüfung.pdf", "Übersicht.pdf" }, doc.ZipContentInProgress.Select(z => z.FileName).OrderBy(n => n));
            Assert.All(doc.ZipContentInProgress, z => Assert.Equal(ZipContentInProgress.ZipContentStateEnum.ZipContentUploadSucceeded, z.ZipContentState));
            // After success, both the zip and its temporary extraction folder are gone.
            Assert.False(File.Exists(doc.FullPath) || Directory.Exists(doc.TempPathOfZipContent));
        }

        [Fact]
        public void A_job_folder_is_uploaded_as_one_job()
        {
            var p = new Pipeline();
            p.Zip("job.zip", "document.xml", "a.pdf", "b.pdf");
            var doc = p.Transfer(null, "job.zip")[0];

            // The mock's status is always 3 (not processed) with two protocol entries.
            Assert.True(p.Wait(doc, DocumentStateEnum.JobProtocolEntriesError), $"{doc.DocumentState} {doc.FurtherDetails}");
            Assert.True(doc.IsJob);
            Assert.Equal("dc-id", doc.DxsoJob.Id);
            // Three chunks for three entries: document.xml, a.pdf and b.pdf are all attached.
            Assert.Equal(3, doc.ChunksInProgress.Count(c => c.ChunkState == ChunkInProgress.ChunkStateEnum.FileAttached));
            Assert.Contains("ERROR1", doc.FurtherDetails);
            // The zip is removed even though the job ended with protocol errors.
            Assert.False(File.Exists(doc.FullPath));

            // An export job without document.xml: its index page is not uploaded, whatever its case.
            p.Zip("export.zip", "index.xml", "_Inhalt.html", "job.xml", "a.pdf");
            doc = p.Transfer(null, "export.zip")[0];
            Assert.True(p.Wait(doc, DocumentStateEnum.JobProtocolEntriesError), $"{doc.DocumentState} {doc.FurtherDetails}");
            Assert.True(doc.IsDmsNonStandardDxsoJob);
            // _Inhalt.html is the index page that is left out; the other three entries become
            // chunks.
            Assert.Equal(new[] { "a.pdf", "index.xml", "job.xml" }, doc.ChunksInProgress.Select(c => c.FileName).OrderBy(n => n));
        }

        [Fact]
        public void A_cancel_by_the_user_stops_a_job_between_its_chunks()
        {
            var p = new Pipeline();
            // Fifty PDFs after document.xml give the job enough chunks that the cancel arrives
            // while some are still ReadyForUpload.
            p.Zip("job.zip", Enumerable.Range(0, 50).Select(i => $"{i}.pdf").Prepend("document.xml").ToArray());
            var doc = p.Transfer(null, "job.zip")[0];
            Assert.True(SpinWait.SpinUntil(() => doc.ChunksInProgress.Any(c => c.ChunkState == ChunkInProgress.ChunkStateEnum.FileAttached), 20000));

            // The cancel is issued as soon as the first chunk is attached, so it falls in the
            // middle of the job.
            p.Repository.TryCancelAllUploadingDocumentsByUser();

            Assert.True(p.Wait(doc, DocumentStateEnum.UploadCanceledByUser), doc.DocumentState.ToString());
            Assert.Contains(doc.ChunksInProgress, c => c.ChunkState == ChunkInProgress.ChunkStateEnum.ReadyForUpload);
            // A cancelled job keeps its zip on disk.
            Assert.True(File.Exists(doc.FullPath));
        }

        [Fact]
        public void A_recoverable_upload_failure_is_retried_and_then_succeeds()
        {
            // The playlist replaces the default "S". The assertions expect exactly one retry
            // before the upload succeeds.
            var p = new Pipeline(uploadPlaylist: "QS");
            var doc = p.Transfer(null, "r.pdf")[0];

            Assert.True(p.Wait(doc, DocumentStateEnum.FileDeletedOrMoved), doc.FurtherDetails);
            Assert.Equal(1, doc.UploadRetryCount);
            Assert.False(File.Exists(doc.FullPath));
        }

        [Fact]
        public void A_delete_that_is_blocked_is_retried()
        {
            // Linux deletes files held open, so a folder left in the zip's temp folder blocks the
            // delete with an IOException instead.
            var p = new Pipeline();
            p.Zip("held.zip", "x.pdf");
            var doc = p.Transfer(null, "held.zip")[0];
            // The folder is placed in the zip's extraction folder right after the transfer, before
            // the pipeline tries to remove it.
            string blocker = Directory.CreateDirectory(Path.Combine(doc.TempPathOfZipContent, "held")).FullName;

            // A positive DeleteRetryCount means the delete failed and was rescheduled while the
            // zip is still on disk. Five retries one second apart leave about five seconds to
            // remove the blocker.
            Assert.True(SpinWait.SpinUntil(() => doc.DeleteRetryCount > 0, 10000));
            Assert.True(File.Exists(doc.FullPath));
            Directory.Delete(blocker);
            Assert.True(p.Wait(doc, DocumentStateEnum.FileDeletedOrMoved), doc.FurtherDetails);
            Assert.False(File.Exists(doc.FullPath));
        }

        [Fact]
        public void The_repository_written_by_AppDataService_is_read_back_also_from_its_last_readable_copy()
        {
            var p = new Pipeline();
            // Starting without either file means the first read below must come from the file
            // written here.
            File.Delete(AppDataService.RepositoryFile);
            File.Delete(AppDataService.LastReadableRepositoryFile);
            // A separate AppDataService over the pipeline's services writes the pipeline's client
            // folder.
            var written = new AppDataService(p.Dco, p.Settings, p.Drive);
            written.Initialize();
            written.DocumentRepository.ClientFolders.Add(p.Repository.ClientFolders[0]);
            written.WriteDocumentRepositoryCarefully(null);
            // The repository is written twice before any read. The second pass of the loop below
            // depends on a last readable copy being present.
            written.WriteDocumentRepositoryCarefully(null);

            for (int i = 0; i < 2; i++)
            {
                var read = new AppDataService(p.Dco, p.Settings, p.Drive);
                read.Initialize();
                // Pass 0 reads the intact file. The end of pass 0 overwrites it with broken JSON,
                // so pass 1 must load from the last readable copy and report LastReadableJsonUsed.
                Assert.Equal(i == 1, read.LastReadableJsonUsed);
                Assert.Equal("29115-1", read.DocumentRepository.ClientFolders.Single().Client.Id);
                Assert.Equal("Rechnungseingang", read.DocumentRepository.ClientFolders[0].DocumentTypeSubfolders.Single().DocumentType.Name);
                File.WriteAllText(AppDataService.RepositoryFile, "{ broken");
            }
        }

        /// <summary>
        /// The services joined as DirectoryService joins them, with one client folder and one
        /// document-type subfolder under a temp base directory.
        /// </summary>
        private class Pipeline
        {
            /// <summary>
            /// Each Pipeline gets its own temp root, which serves as base directory and holds the
            /// temp and client folders.
            /// </summary>
            public readonly string Root = Directory.CreateTempSubdirectory("pribetix").FullName;
            public readonly SettingsService Settings = new SettingsService();
            public readonly DirectoryService DirectoryService;
            /// <summary>
            /// Dco is the insistent wrapper. The bare mock is used only in the constructor, to read
            /// document types.
            /// </summary>
            public readonly IDcoUploadService Dco;
            public readonly DriveMappingCacheService Drive;
            public readonly DocumentRepository Repository;
            private readonly DocumentTypeSubfolder _subfolder;

            public Pipeline(string uploadPlaylist = "S")
            {
                // "Fast" job detection, two to four parallel uploads and up to five delete retries
                // one second apart. Code page 858 matches the names Zip writes.
                var appSettings = new AppSettings
                {
                    UploadDocumentPlaylistDefinition = uploadPlaylist, DocTypesCacheValidityTimeSpanSeconds = 60,
                    DecompressCodePage = 858, ParallelUploadLimit = 2, ParallelMaxUploadLimit = 4, ParallelUploadLimitOfFilesInZipOrJob = 2,
                    DeleteRetryTimeSpanSecs = 1, DeleteRetryLimit = 5, JobDetection = "Fast", ExcludedFileNamesStartWithOneOf = "~."
                };
                var options = Options.Create(appSettings);
                var flowController = new StaticUploadFlowControllerService(options);
                var mock = new DcoUploadServiceMock(options);
                Drive = new DriveMappingCacheService(options);
                Dco = new DcoUploadServiceInsistent(mock, appSettings, flowController, new DocumentTypeCacheService(options));
                Settings.SetSettings(new EditableSettings { BaseDirectory = Root, FinalDeleteAfterDays = 14 });
                // No software-update service, app-data service or view model is given; these
                // scenarios run the pipeline without them.
                DirectoryService = new DirectoryService(Dco, Drive, options, Settings, flowController, null, null);
                DirectoryService.InitializeAndStartUp(null);

                Repository = new DocumentRepository(Settings, Root, Path.Combine(Root, "temp"), null, Drive);
                Client client = Dco.GetClients()[0];
                ClientFolder clientFolder = Repository.FindOrAddClientFolder(new[] { client }, "29115", "1", Path.Combine(Root, "client"));
                string subfolderPath = Directory.CreateDirectory(Path.Combine(Root, "client", "Rechnungseingang")).FullName;
                _subfolder = clientFolder.FindOrAddDocumentTypeSubfolder(mock.GetDocumentTypes(client), "Rechnungseingang", subfolderPath, false, false, new List<string>());
            }

            public DocumentInProgress[] Transfer(PackagedUploadControlBlock block, params string[] fileNames)
            {
                // Files that already exist, such as zips made by Zip, are left as written. Only
                // missing names get a text file containing their own name.
                foreach (string fileName in fileNames.Where(f => !File.Exists(Path.Combine(_subfolder.FullPath, f))))
                    File.WriteAllText(Path.Combine(_subfolder.FullPath, fileName), fileName);
                // The results are looked up right after this call returns, so TransferImmediate
                // must have registered a document for each name by then. Single assumes one
                // document per file name in the subfolder.
                DirectoryService.TransferImmediate(_subfolder, fileNames, block);
                return fileNames.Select(f => _subfolder.DocumentsInProgress.Single(d => d.FileName == f)).ToArray();
            }

            /// <summary>
            /// Entry names in code page 858, as older zip tools write them.
            /// </summary>
            public void Zip(string zipName, params string[] entryNames)
            {
                // On .NET Core, GetEncoding(858) works only after a code-pages encoding provider
                // is registered. Because leaveOpen is false, disposing the archive also closes the
                // file stream.
                using var zip = new ZipArchive(File.Create(Path.Combine(_subfolder.FullPath, zipName)), ZipArchiveMode.Create, false, Encoding.GetEncoding(858));
                // Every entry gets the same tiny content; only the names matter to these
                // scenarios.
                foreach (string entryName in entryNames)
                    using (var writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
                        writer.Write("<x/>");
            }

            public bool Wait(DocumentInProgress doc, DocumentStateEnum state)
            {
                // Twice the ten-second limit of the view-model tests. It returns false rather than
                // failing, so callers attach their own message.
                return SpinWait.SpinUntil(() => doc.DocumentState == state, 20000);
            }
        }
    }
}
