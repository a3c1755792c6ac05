/*
 * Launches PribeTix.exe from the bin folder beside this assembly, waits for it to exit, and starts
 * it again for as long as it exits with one of two restart codes. When the code asks for setup,
 * Belegtransfer5.exe in the per-user install folder is read as a zip archive and extracted, and
 * the GALDAVIKSetup.exe inside it is run quietly. The setup's exit code is then written to
 * GALDAVIKSetupResult.txt, and the archive is moved to Belegtransfer5.bak before PribeTix
 * restarts. A static Serilog logger, built at the start of Main, is shared by every method for
 * entry, exit and abort records. The launch helpers log and rethrow, so a failure ends the loop
 * through Main's catch.
 */
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace GALDAVIKStart
{
    internal class Program
    {
        #region Fields

        /// <summary>
        /// Assigned in Main before any helper runs; every method logs through it, so it must be
        /// built before anything else is called.
        /// </summary>
        private static ILogger startLogger;

        #endregion Fields

        #region Methods

        private static void Main(string[] args)
        {
            try
            {
                var folderAppDataBTTnext = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Log folder and file name; the install paths below are built from the same
                // roaming ApplicationData root.
                var startFullQualifiedLogPathAndName = Path.Combine(Path.Combine(folderAppDataBTTnext, @"TORDEREL\DATEN\BTTnext\LOG"), "start.log");
                var folderAppDataBTTnextInstall = Path.Combine(folderAppDataBTTnext, @"TORDEREL\INSTALL\GALDAVIKNext");
                var fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5Exe = Path.Combine(folderAppDataBTTnextInstall, "Belegtransfer5.exe");
                // Everything down to Verbose is written to the file. The daily rolling sink adds
                // the date to the file name, keeps at most 14 files, and caps each one at 1024 *
                // 1024 * 1024 bytes, which is 1 GiB.
                startLogger = new LoggerConfiguration()
                                                   .MinimumLevel.Verbose()
                                                   .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Verbose)
                                                   .Enrich
                                                   .FromLogContext()
                                                   .WriteTo.File(
                                                       startFullQualifiedLogPathAndName,
                                                       Serilog.Events.LogEventLevel.Verbose,
                                                       "{Timestamp:dd.MM.yy HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}",
                                                       fileSizeLimitBytes: 1024 * 1024 * 1024,
                                                       rollingInterval: RollingInterval.Day,
                                                       retainedFileCountLimit: 14)
                                                   .CreateLogger();
                var fqGALDAVIKSetupResultTxtPathAndName = Path.Combine(folderAppDataBTTnextInstall, "GALDAVIKSetupResult.txt");
                // Target of the move after a setup run. The archive no longer sits at the .exe
                // path afterwards, so a later setup request needs a new Belegtransfer5.exe there.
                var btttSetupSavedExePathAndName = Path.Combine(folderAppDataBTTnextInstall, "Belegtransfer5.bak");
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // The first run happens unconditionally; its exit code decides whether the loop
                // below is entered at all.
                var mainExitCode = StartPribeTixAndWaitOnExit();
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=CHECKPOINT PribeTixExitCode={mainExitCode}");
                // Trace: PribeTix exits with 99, so setup runs and PribeTix restarts; if it then
                // exits with 77, it only restarts; 0, or any other code, leaves the loop and Main
                // returns.
                while (mainExitCode == (int)PribeTixExitCodes.ExitAndSetupAndRestart
                    || mainExitCode == (int)PribeTixExitCodes.ExitAndRestart)
                {
                    if (mainExitCode == (int)PribeTixExitCodes.ExitAndSetupAndRestart)
                    {
                        var setupExitCode = UnzipAndStartGALDAVIKSetupAndWaitOnExit();

                        startLogger.Debug($"Program.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO method=File.WriteAllText sourcePath={fqGALDAVIKSetupResultTxtPathAndName} destPath={btttSetupSavedExePathAndName}");
                        // Overwrites any earlier result with the setup exit code as plain text.
                        // For example, an exit code of 0 leaves a file containing just "0".
                        File.WriteAllText(fqGALDAVIKSetupResultTxtPathAndName, $"{setupExitCode}", Encoding.UTF8);
                        startLogger.Debug($"Program.{MethodBase.GetCurrentMethod()?.Name} event=CALL_TO method=File.WriteAllText sourcePath={fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5Exe} destPath={btttSetupSavedExePathAndName}");
                        // Passing true overwrites an existing .bak. If the source file is missing,
                        // this throws, and Main's catch ends the program.
                        File.Move(fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5Exe, btttSetupSavedExePathAndName, true);
                        startLogger.Debug($"Program.{MethodBase.GetCurrentMethod()?.Name} event=RETURN_FROM method=File.Move sourcePath={fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5Exe} destPath={btttSetupSavedExePathAndName}");
                    }

                    // Runs after both a setup pass and a plain restart, so the loop condition is
                    // always checked against the newest PribeTix exit code.
                    mainExitCode = StartPribeTixAndWaitOnExit();
                }
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                // Exceptions rethrown by the helpers land here and are only logged. Main returns
                // normally, so the process does not end with an unhandled exception.
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                startLogger.Error(exception, $"Ignored Exception");
            }
        }

        private static int StartPribeTixAndWaitOnExit()
        {
            try
            {
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // Resolved from the assembly's location rather than the current directory, so
                // bin\PribeTix.exe is found whatever directory the launcher was started from.
                var belegtransfer5run = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "bin", "PribeTix.exe");
                // UseShellExecute is false, so the file is started directly as an executable. The
                // working directory is the same bin folder, so PribeTix resolves its relative
                // paths from there.
                using var processBelegtransfer5Exe = Process.Start(new ProcessStartInfo()
                {
                    FileName = belegtransfer5run,
                    UseShellExecute = false,
                    WorkingDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "bin"),
                });
                // Blocks until PribeTix ends, so the launcher stays alive for the whole session
                // and can act on the exit code.
                processBelegtransfer5Exe.WaitForExit();
                var exitCode = processBelegtransfer5Exe.ExitCode;
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT exitCode={exitCode}");
                return exitCode;
            }
            catch (Exception exception)
            {
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                startLogger.Error(exception, $"Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Overrides an existing installation of GALDAVIKSetup.
        /// </summary>
        private static int UnzipAndStartGALDAVIKSetupAndWaitOnExit()
        {
            try
            {
                // Recomputes the same install paths as Main, because nothing is passed in. The two
                // must stay in step if the folder layout changes.
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                var folderAppDataBTTnext = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var folderAppDataBTTnextInstall = Path.Combine(folderAppDataBTTnext, @"TORDEREL\INSTALL\GALDAVIKNext");
                var fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5Exe = Path.Combine(folderAppDataBTTnextInstall, @"Belegtransfer5.exe");
                var fqZipExtractionPath = Path.Combine(folderAppDataBTTnextInstall, @"Belegtransfer5");
                // Clears leftovers from an earlier run first. The two-argument ExtractToDirectory
                // throws an IOException if a file it writes already exists.
                TryDeleteOneDirectoryRecursiveIfExists(fqZipExtractionPath);
                // The .exe file is opened as a zip archive. A file that is not a valid zip throws,
                // and that exception is rethrown to Main.
                ZipFile.ExtractToDirectory(fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5Exe, fqZipExtractionPath);
                // The installer must sit at belegtransfer\GALDAVIKSetup.exe inside the archive;
                // otherwise Process.Start fails.
                var fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5DirInstaller = Path.Combine(fqZipExtractionPath, @"belegtransfer\GALDAVIKSetup.exe");
                var fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5DirInstallerLogfile = Path.Combine(folderAppDataBTTnext, @"TORDEREL\DATEN\BTTnext\LOG\GALDAVIKSetup.log");
                using var processExtractedBelegtransfer5Exe = Process.Start(new ProcessStartInfo()
                {
                    FileName = fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5DirInstaller,
                    UseShellExecute = false,
                    WorkingDirectory = folderAppDataBTTnextInstall,
                    Arguments = @" /quiet /i /log """ + fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5DirInstallerLogfile + @""""
                });
                // The setup exit code is taken only after the installer has fully ended, and is
                // returned unchanged for Main to write to the result file.
                processExtractedBelegtransfer5Exe.WaitForExit();
                var exitCode = processExtractedBelegtransfer5Exe.ExitCode;
                // Removes the extracted files after setup. A failure here is logged but not
                // thrown, so the exit code is still returned.
                TryDeleteOneDirectoryRecursiveIfExists(fqZipExtractionPath);

                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT exitCode={exitCode}");
                return exitCode;
            }
            catch (Exception exception)
            {
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                startLogger.Error(exception, $"Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// Swallows every exception, so a locked or in-use folder survives. The next extraction
        /// into that folder can then fail on existing files.
        /// </summary>
        private static void TryDeleteOneDirectoryRecursiveIfExists(string theDir)
        {
            try
            {
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY theDir={theDir}");
                if (Directory.Exists(theDir))
                {
                    // Passing true deletes all contents; without it, a non-empty folder would
                    // throw.
                    Directory.Delete(theDir, true);
                }

                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE");
                startLogger.Error(exception, $"Ignored Exception");
            }
        }

        /// <summary>
        /// Runs GALDAVIKSetup.exe straight from the install folder, without extraction, using /qr
        /// instead of /quiet. Because the Obsolete attribute's error flag is true, any call to this
        /// method is a compile error.
        /// </summary>
        [Obsolete("Replaced by StartGALDAVIKSetupAndWaitOnExit", true)]
        private static int StartGALDAVIKSetupAndWaitOnExit()
        {
            try
            {
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                var folderAppDataBTTnext = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var folderAppDataBTTnextInstall = Path.Combine(folderAppDataBTTnext, @"TORDEREL\INSTALL\GALDAVIKNext");
                var fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5Exe = Path.Combine(folderAppDataBTTnextInstall, "GALDAVIKSetup.exe");
                var fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5DirInstallerLogfile = Path.Combine(folderAppDataBTTnext, @"TORDEREL\DATEN\BTTnext\LOG\GALDAVIKSetup.log");
                var processExtractedBelegtransfer5Exe = Process.Start(new ProcessStartInfo()
                {
                    FileName = fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5Exe,
                    UseShellExecute = false,
                    WorkingDirectory = folderAppDataBTTnextInstall,
                    Arguments = @" /qr /i /log """ + fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5DirInstallerLogfile + @""""
                });
                processExtractedBelegtransfer5Exe.WaitForExit();
                var exitCode = processExtractedBelegtransfer5Exe.ExitCode;
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT exitCode={exitCode}");
                return exitCode;
            }
            catch (Exception exception)
            {
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                startLogger.Error(exception, $"Rethrown Exception");
                throw;
            }
        }

        [Obsolete("Replaced by StartGALDAVIKSetupAndWaitOnExit", true)]
        private static int StartMSIEXECAndWaitOnExit()
        {
            try
            {
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                Process processBelegtransfer5Updater = new Process();

                var folderDBTTnext = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                var fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5DirInstallerLogfile = Path.Combine(folderDBTTnext, @"TORDEREL\DATEN\BTTnext\LOG\GALDAVIKSetup.log");

                processBelegtransfer5Updater.StartInfo.FileName = "msiexec";
                processBelegtransfer5Updater.StartInfo.WorkingDirectory = Path.Combine(folderDBTTnext, @"TORDEREL\INSTALL\GALDAVIKNext");

                // Uses the Windows Installer properties REINSTALL=ALL and REINSTALLMODE=vomus to
                // reinstall every feature. The package name is relative, so msiexec looks for it
                // in the working directory set just above.
                processBelegtransfer5Updater.StartInfo.Arguments = @" /qr /i ""GALDAVIKSetup.msi"" REINSTALL=ALL REINSTALLMODE=vomus /log """ + fullQualifiedInstalledGALDAVIKNextFilesBelegtransfer5DirInstallerLogfile + @"""";

                processBelegtransfer5Updater.Start();
                processBelegtransfer5Updater.WaitForExit();
                var exitCode = processBelegtransfer5Updater.ExitCode;
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT exitCode={exitCode}");
                return exitCode;
            }
            catch (Exception exception)
            {
                startLogger.Information($"location=Program.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                startLogger.Error(exception, $"Rethrown Exception");
                throw;
            }
        }

        #endregion Methods

        /// <summary>
        /// Exit codes that PribeTix returns to the launcher, compared as ints in Main. Any code
        /// other than 77 or 99, including ExitOnly, ends the loop there.
        /// </summary>
        private enum PribeTixExitCodes
        {
            ExitOnly = 0,
            ExitAndSetupAndRestart = 99,
            ExitAndRestart = 77
        }
    }
}
