/*
 * The program's start. The logs open first, then the facts about the installation are read
 * (CommonVars), appsettings.json beside the program is bound to AppSettings, the service container
 * is built and the main window is taken from it and shown. The windows set the exit code in
 * Environment.ExitCode before they close (77 restart, 99 install the update); OnExit hands it on
 * as the process's exit code, which the launcher acts on.
 */
using System;
using System.Reflection;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PribeTix.Model;
using PribeTix.Model.DCO;
using PribeTix.Model.UpdateService;
using PribeTix.View;
using PribeTix.ViewModel;

namespace PribeTix
{
    public partial class App : Application
    {
        private IHost _host;

        public App()
        {
            // Initialize first; everything after it logs.
            Logger.Initialize();
            // Separators mark a new session.
            Logger.Details.Information("================================================================================");
        }

        /// <summary>
        /// Builds the container and shows the main window. The window's constructor starts the
        /// upload pipeline and reads the app data; its Initialized and SourceInitialized handlers
        /// do the rest of the start. A failure here ends the program.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                base.OnStartup(e);

                var commonVars = CommonVars.Instance;
                Logger.Details.Information($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} InstalledVersion={commonVars.InstalledVersion} UserInstallationFound={commonVars.UserInstallationFound} MachineInstallationFound={commonVars.MachineInstallationFound} IsAdministrator={commonVars.IsAdministrator} CanBeAdministrator={commonVars.CanBeAdministrator}");

                // appsettings.json is read from the program's folder, whatever folder the program
                // was started in.
                _host = Host.CreateDefaultBuilder()
                    .UseContentRoot(AppContext.BaseDirectory)
                    .ConfigureServices((context, services) => ConfigureServices(context.Configuration, services))
                    .Build();

                _host.Services.GetRequiredService<DirectoryListWindowView>().Show();
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception exception)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(exception, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// One instance of each service for the whole run. Windows and their view models are
        /// transient: a closed window cannot be shown again, so each request gets a new one.
        /// </summary>
        private static void ConfigureServices(IConfiguration configuration, IServiceCollection services)
        {
            services.Configure<AppSettings>(configuration.GetSection("AppSettings"));
            // DcoUploadServiceInsistent takes the settings themselves.
            services.AddSingleton(provider => provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<AppSettings>>().Value);

            services.AddSingleton<IDirectoryService, DirectoryService>();
            services.AddSingleton<IDriveMappingCacheService, DriveMappingCacheService>();
            // The pipeline's semaphore may grow from ParallelUploadLimit up to
            // ParallelMaxUploadLimit; only the dynamic controller adds those permits.
            services.AddSingleton<IUploadFlowControllerService, DynamicUploadFlowControllerService>();
            services.AddSingleton<ISoftwareUpdateService, SoftwareUpdateService>();
            // The document server is reached through the mock, wrapped by the decorator that
            // retries and throttles every call.
            services.AddSingleton<IDcoUploadService>(provider => ActivatorUtilities.CreateInstance<DcoUploadServiceInsistent>(
                provider, ActivatorUtilities.CreateInstance<DcoUploadServiceMock>(provider)));
            services.AddSingleton<IDocumentTypeCacheService, DocumentTypeCacheService>();
            services.AddSingleton<ISettingsService, SettingsService>();
            services.AddSingleton<ISettingsServiceInternal, SettingsServiceInternal>();
            services.AddSingleton<IAppDataService, AppDataService>();
            services.AddSingleton<IGroupedLoggingWindowModel, GroupedLoggingWindowModel>();

            // The main window casts its DataContext to the concrete class.
            services.AddSingleton<IDirectoryListWindowViewModel, DirectoryListWindowViewModel>();
            services.AddTransient<ISettingsWindowViewModel, SettingsWindowViewModel>();
            services.AddTransient<IModifyDirectoryWindowViewModel, ModifyDirectoryWindowViewModel>();
            services.AddTransient<ILoggingWindowViewModel, GroupedLoggingWindowViewModel>();
            services.AddTransient<ICreateDirectoryNavigationWindowViewModel, CreateDirectoryNavigationWindowViewModel>();

            services.AddTransient<DirectoryListWindowView>();
            services.AddTransient<SettingsWindowView>();
            services.AddTransient<GroupedLoggingWindowView>();
            services.AddTransient<ModifyDirectoryWindowView>();
            services.AddTransient<CreateDirectoryWindowView>();
        }

        /// <summary>
        /// The application ends when its last window has closed, with the code 0 of that implicit
        /// Shutdown. The code a window has put into Environment.ExitCode before closing (77, 99)
        /// is taken over, so it becomes the process's exit code for the launcher.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            if (e.ApplicationExitCode == 0)
            {
                e.ApplicationExitCode = Environment.ExitCode;
            }
            Logger.Details.Information($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} ExitCode={e.ApplicationExitCode}");
            base.OnExit(e);
        }
    }
}
