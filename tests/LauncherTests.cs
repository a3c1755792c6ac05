/*
 * Tests the launcher end to end. Each test gets a fresh temp folder as ApplicationData, copies the
 * launcher build and the programs from stubs/ into it, runs the launcher under dotnet, and then
 * checks the files left behind. The exit codes given to RunLauncher go into bin/exitcodes.txt
 * beside PribeTix.exe, and the starts are counted from starts.txt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace PribeTix.Tests
{
    /// <summary>
    /// Runs the built launcher as its own process, with ApplicationData in a temp folder and the stand-ins of stubs/ in place.
    /// </summary>
    public class LauncherTests
    {
        internal static string RepoRoot()
        {
            // Walks up from the test output folder to the folder that holds PribeTix.sln. If none
            // is found, dir becomes null and the loop throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "PribeTix.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>The install folder under ApplicationData, as the launcher names it (one folder name on Linux).</summary>
        internal static string InstallFolder(string appData) => Path.Combine(appData, @"TORDEREL\INSTALL\GALDAVIKNext");

        /// <summary>Copies the launcher beside a bin/ holding the PribeTix stand-in, runs it until it ends and returns bin/.</summary>
        internal static string RunLauncher(string appData, params int[] pribeTixExitCodes)
        {
            var launcherDir = Directory.CreateDirectory(Path.Combine(appData, "launcher")).FullName;
            // The launcher's own files and the Serilog assemblies must be in the test output;
            // existing copies are overwritten.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "GALDAVIKStart*").Concat(Directory.GetFiles(AppContext.BaseDirectory, "Serilog*.dll")))
                File.Copy(file, Path.Combine(launcherDir, Path.GetFileName(file)), true);
            var bin = Directory.CreateDirectory(Path.Combine(launcherDir, "bin")).FullName;
            File.Copy(Path.Combine(RepoRoot(), "stubs", "bin", "PribeTix.exe"), Path.Combine(bin, "PribeTix.exe"), true);
            File.WriteAllLines(Path.Combine(bin, "exitcodes.txt"), pribeTixExitCodes.Select(c => c.ToString()));
            // UseShellExecute must be false for the Environment entries to reach the process.
            var startInfo = new ProcessStartInfo("dotnet", Path.Combine(launcherDir, "GALDAVIKStart.dll")) { UseShellExecute = false };
            // On Linux, .NET takes ApplicationData from XDG_CONFIG_HOME, so the launcher's files
            // land under the temp folder.
            startInfo.Environment["XDG_CONFIG_HOME"] = appData;
            using var launcher = Process.Start(startInfo);
            // Waits up to 60 seconds and fails the test if the launcher has not ended by then.
            Assert.True(launcher.WaitForExit(60000), "launcher did not end");
            return bin;
        }

        /// <summary>Writes the setup archive Belegtransfer5.exe with the installer stand-in where the launcher looks for it.</summary>
        internal static void WriteSetupArchive(string zipPath)
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            var entry = zip.CreateEntryFromFile(Path.Combine(RepoRoot(), "stubs", "GALDAVIKSetup.exe"), @"belegtransfer\GALDAVIKSetup.exe");
            // The upper 16 bits of ExternalAttributes hold the Unix file mode, here a regular file
            // with permissions 755.
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
        }

        internal static string NewAppData() => Directory.CreateTempSubdirectory("pribetix-").FullName;

        [Fact]
        public void RestartsOn77_InstallsTheDownloadedSetupOn99_EndsOn0()
        {
            var appData = NewAppData();
            var install = Directory.CreateDirectory(InstallFolder(appData)).FullName;
            WriteSetupArchive(Path.Combine(install, "Belegtransfer5.exe"));

            // 77 restarts, 99 runs the installer and starts again, and 0 ends, which makes three
            // starts.
            var bin = RunLauncher(appData, 77, 99, 0);

            Assert.Equal(3, File.ReadAllLines(Path.Combine(bin, "starts.txt")).Length);
            var setupCall = Assert.Single(File.ReadAllLines(Path.Combine(install, "setup-calls.txt")));
            Assert.StartsWith("/quiet /i /log", setupCall);
            Assert.EndsWith("GALDAVIKSetup.log", setupCall);
            Assert.Equal("0", File.ReadAllText(Path.Combine(install, "GALDAVIKSetupResult.txt")));
            // After installing, the archive is expected to be renamed to .bak and its extraction
            // folder removed.
            Assert.False(File.Exists(Path.Combine(install, "Belegtransfer5.exe")));
            Assert.True(File.Exists(Path.Combine(install, "Belegtransfer5.bak")));
            Assert.False(Directory.Exists(Path.Combine(install, "Belegtransfer5")));
        }

        [Fact]
        public void On99WithoutSetupArchive_TheFailureIsLoggedAndTheLauncherEnds()
        {
            var appData = NewAppData();

            var bin = RunLauncher(appData, 99, 0);

            // With no archive present, 99 is expected to end the launcher after one start, so the
            // 0 is never used.
            Assert.Single(File.ReadAllLines(Path.Combine(bin, "starts.txt")));
            // Like the install folder, this path is a single folder name on Linux.
            var log = Directory.GetFiles(Path.Combine(appData, @"TORDEREL\DATEN\BTTnext\LOG"), "start*.log").Single();
            var text = File.ReadAllText(log);
            Assert.Contains("METHOD_ABORT", text);
            Assert.Contains("Belegtransfer5.exe", text);
        }
    }
}
