/*
 * Runs the software-update check against a local update-server script started for each test; the
 * last word of the script's first output line is its address. Each test calls
 * CheckIfNewVersionExistsAndDownload with a repository whose one client has a chosen consultant
 * number, together with an installed version. It then inspects what landed in the installation
 * folder under ApplicationData, and one test runs the launcher over the download. The constructor
 * clears that folder and sets CommonVars' user-installation flag; Dispose resets the flag and
 * stops the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Microsoft.Extensions.Options;
using PribeTix.Model;
using PribeTix.Model.DCO;
using PribeTix.Model.UpdateService;
using PribeTix.ViewModel;
using Xunit;

namespace PribeTix.Tests
{
    /// <summary>
    /// The update check of a user installation against stubs/update-server on loopback, with its data file
    /// (bttn6: latest 5-0-0-12, restricted 5-1-0-1 for consultant number 29999 only).
    /// </summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// One server process per test, because xUnit creates a new instance for each test; Dispose
        /// kills it.
        /// </summary>
        private readonly Process _server;
        private readonly DirectoryService _directoryService;
        /// <summary>
        /// This is read after the module initializer has pointed XDG_CONFIG_HOME at a temp folder,
        /// so on Linux it resolves into that folder.
        /// </summary>
        private readonly string _appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        private readonly string _install;

        public UpdateTests()
        {
            _install = LauncherTests.InstallFolder(_appData);
            // Removed so that a download left by an earlier test cannot pass as this test's
            // result.
            if (Directory.Exists(_install)) Directory.Delete(_install, true);
            // -u makes Python write unbuffered, so the first output line reaches ReadLine without
            // waiting for a buffer to fill.
            _server = Process.Start(new ProcessStartInfo("python3", "-u update_server.py 0")
            {
                WorkingDirectory = Path.Combine(LauncherTests.RepoRoot(), "stubs", "update-server"),
                RedirectStandardOutput = true,
            });
            // ReadLine blocks until the server prints its first line; the base address is the last
            // space-separated word of that line.
            var baseAddress = _server.StandardOutput.ReadLine().Split(' ')[^1];
            var options = Options.Create(new AppSettings { UpdateServiceBaseAddress = baseAddress, DecompressCodePage = 858 });
            // Only the settings and the update service are supplied, since just the update check
            // runs here.
            _directoryService = new DirectoryService(null, null, options, null, null, new SoftwareUpdateService(options), null);
            // This flag is process-wide. Tests run one after another (see TestEnvironment), so
            // setting it here and clearing it in Dispose keeps it per test.
            CommonVars.Instance.UserInstallationFound = true;
        }

        public void Dispose()
        {
            CommonVars.Instance.UserInstallationFound = false;
            _server.Kill();
        }

        /// <summary>
        /// Only the consultant number of the single client folder is set; that is what the
        /// restricted-version test varies.
        /// </summary>
        private static DocumentRepository RepositoryOfConsultant(uint consultantNumber) =>
            new DocumentRepository { ClientFolders = new() { new ClientFolder { Client = new Client { ConsultantNumber = consultantNumber } } } };

        private string DownloadedVersion() => File.ReadAllText(Path.Combine(_install, "GALDAVIKNdv.txt"));

        [Fact]
        public void A_newer_version_is_downloaded_and_then_installed_by_the_launcher()
        {
            _directoryService.CheckIfNewVersionExistsAndDownload(RepositoryOfConsultant(1001), "04-09-01-29");

            // The stored version has two-digit parts: the server's latest 5-0-0-12 becomes
            // "05-00-00-12", the same form as the installed version passed in.
            Assert.Equal("05-00-00-12", DownloadedVersion());
            using (var archive = ZipFile.OpenRead(Path.Combine(_install, "Belegtransfer5.exe")))
                Assert.Equal(@"belegtransfer\GALDAVIKSetup.exe", Assert.Single(archive.Entries).FullName);

            var bin = LauncherTests.RunLauncher(_appData, 99, 0);

            Assert.Equal(2, File.ReadAllLines(Path.Combine(bin, "starts.txt")).Length);
            Assert.StartsWith("/quiet /i /log", File.ReadAllText(Path.Combine(_install, "setup-calls.txt")));
            Assert.Equal("0", File.ReadAllText(Path.Combine(_install, "GALDAVIKSetupResult.txt")));
            Assert.True(File.Exists(Path.Combine(_install, "Belegtransfer5.bak")));
            Assert.False(File.Exists(Path.Combine(_install, "Belegtransfer5.exe")));
        }

        [Fact]
        public void After_a_failed_setup_result_the_next_check_downloads_the_version_again()
        {
            _directoryService.CheckIfNewVersionExistsAndDownload(RepositoryOfConsultant(1001), "04-09-01-29");
            // What the launcher leaves after a setup that failed.
            File.WriteAllText(Path.Combine(_install, "GALDAVIKSetupResult.txt"), "1603");
            File.Move(Path.Combine(_install, "Belegtransfer5.exe"), Path.Combine(_install, "Belegtransfer5.bak"));
            // The view model gets just enough to run the update check; the settings, drive-mapping
            // and software-update arguments are null.
            var dcoUploadService = new DcoUploadServiceInsistent(new DcoUploadServiceMock(null), null, null, null);
            var viewModel = new DirectoryListWindowViewModel(_directoryService, new AppDataService(dcoUploadService, null, null), dcoUploadService,
                null, null, null, Options.Create(new AppSettings())) { NormalizedInstalledVersion = "04-09-01-29" };

            // The first check finds the failed setup result and opens the failure popup. The
            // second check downloads again and offers the update.
            viewModel.StartTaskCheckingOnSoftwareUpdates();
            Assert.True(SpinWait.SpinUntil(() => viewModel.UpdateFailedPopupIsOpen, 10000));
            viewModel.StartTaskCheckingOnSoftwareUpdates();

            Assert.True(SpinWait.SpinUntil(() => viewModel.UpdateAvailablePopupIsOpen, 10000));
            Assert.Equal("05-00-00-12", DownloadedVersion());
        }

        [Theory]
        [InlineData("05-00-00-12")]
        [InlineData("05-00-01-00")]
        [InlineData("05-00-00-100")]
        public void An_equal_or_older_version_downloads_nothing(string installedVersion)
        {
            // The cases are equal, newer in the third part, and newer in the last part. Parts
            // compare as numbers, so 100 is above 12 although "100" sorts before "12" as text.
            _directoryService.CheckIfNewVersionExistsAndDownload(RepositoryOfConsultant(1001), installedVersion);

            Assert.False(File.Exists(Path.Combine(_install, "Belegtransfer5.exe")));
            Assert.False(File.Exists(Path.Combine(_install, "GALDAVIKNdv.txt")));
        }

        [Fact]
        public void The_restricted_version_is_taken_only_for_the_consultant_numbers_it_lists()
        {
            // Consultant 29999 is the listed one and gets 5-1-0-1. After the folder is cleared,
            // 1001 gets the general latest, 5-0-0-12.
            _directoryService.CheckIfNewVersionExistsAndDownload(RepositoryOfConsultant(29999), "04-09-01-29");
            Assert.Equal("05-01-00-01", DownloadedVersion());

            Directory.Delete(_install, true);
            _directoryService.CheckIfNewVersionExistsAndDownload(RepositoryOfConsultant(1001), "04-09-01-29");
            Assert.Equal("05-00-00-12", DownloadedVersion());
        }
    }
}
