using ServiceCredentials.Database;
using ServiceCredentials.Services;
using ServiceCredentials.Utils;
using ServiceCredentials.View;
using ServiceCredentials.ViewModel;
using System;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Threading;
using ServiceCredentials.Dialogs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using NLog.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Diagnostics;
using NLog;
using System.Security.Principal;
using Syncfusion.Windows.Tools.Controls;

namespace ServiceCredentials
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// A static logger so the exception and exit handlers can log without going through the DI
        /// container.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// gets the application service provider
        /// </summary>
        public static ServiceProvider ServiceProvider { get; private set; } = null!;

        /// <summary>
        /// gets the main view model singleton, the DataContext MainWindow sets in its XAML
        /// </summary>
        public static MainViewModel MainViewModel => ServiceProvider.GetRequiredService<MainViewModel>();

        /// <summary>
        /// gets the location of the database
        /// </summary>
        public static string DbLocation = null!;

        /// <summary>
        /// constructor
        /// </summary>
        public App() : base()
        {
            // register Syncfusion license
            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");

            // create hybrid configuration
            IConfiguration config = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory()).AddJsonFile("settings.json", true, true).Build();

            // set up the DI service
            ServiceCollection serviceCollection = new ServiceCollection();
            // Services must be registered before the provider is built. Later registrations are
            // not seen by this ServiceProvider.
            ConfigureServices(serviceCollection, config);
            ServiceProvider = serviceCollection.BuildServiceProvider();

            // add global exception handling for the main UI thread.
            DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);

            // add global handlers for non-UI threads
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            // Unobserved task exceptions are raised only when the faulted task is
            // garbage-collected. They can appear long after the failure and on the finalizer
            // thread.
            TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(TaskScheduler_UnobservedTaskException);

            // register for application exit events
            Exit += new ExitEventHandler(Application_Exit);
            // ProcessExit runs after Exit on a normal shutdown. It also runs when Exit is skipped,
            // so the handler must not depend on anything disposed in Application_Exit.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
        }

        /// <summary>
        /// configure services method
        /// </summary>
        /// <param name="services"></param>
        /// <param name="config"></param>
        private void ConfigureServices(IServiceCollection services, IConfiguration config)
        {
            // The per-user settings file wins over settings.json. Once it exists, the connection
            // string in settings.json is never read again.
            string userSettingsFile = Path.Combine(VersionUtils.GetLocalAppDataFolder(), "userSettings.json");
            if(!File.Exists(userSettingsFile))
            {
                if(config != null && config.GetConnectionString("SqliteConnection") != null)
                {
                    // The configured string may contain the literal %APPDATA% placeholder. It is
                    // replaced with the local app data folder. Replace is case-sensitive, so
                    // %appdata% is left as is.
                    DbLocation = config.GetConnectionString("SqliteConnection")!.Replace("%APPDATA%", VersionUtils.GetLocalAppDataFolder());
                }
                else
                {
                    // This default is used when settings.json is absent or has no SqliteConnection
                    // entry.
                    DbLocation = "Data Source=%APPDATA%\\servicecreds.db".Replace("%APPDATA%", VersionUtils.GetLocalAppDataFolder());
                }
            }
            else
            {
                IConfiguration userSettingsConfig = new ConfigurationBuilder().AddJsonFile(userSettingsFile, true, true).Build();
                // The user settings file must contain ConnectionStrings:SqliteConnection. No
                // placeholder replacement is done here, so the stored value must already be a full
                // path.
                DbLocation = userSettingsConfig.GetConnectionString("SqliteConnection")!;
            }

            // The licence and update calls go to the vendor server named in settings.json.
            VersionUtils.ServerAddress = config?["VendorServer"] ?? VersionUtils.ServerAddress;

            // The context and its options are both scoped. Singletons must create a scope to get a
            // context, or they resolve one from the root provider and keep it for the app's
            // lifetime.
            services.AddDbContext<SQLiteDbContext>(options => options.UseSqlite(DbLocation), ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            // View models
            services.AddSingleton<MainViewModel>().
                AddSingleton<HomeViewModel>().
                AddSingleton<SettingsViewModel>().
                AddSingleton<UpdateCredentialsViewModel>().
                AddTransient<TaskDetailsViewModel>();

            // Services
            services.AddSingleton<ComputerService>().
                AddSingleton<NetworkConnectionManager>().
                AddSingleton<ServiceScanner>().
                AddSingleton<NativeWindowsService>().
                AddSingleton<TaskSchedulerService>().
                AddSingleton<GmsaValidationService>().
                AddSingleton<CredentialManager>().
                AddSingleton<ExportService>();

            // Utils
            services.AddSingleton<EncryptionHelper>();

            // Dialogs
            services.AddSingleton<IDialogFacade, DialogFacade>().
                AddSingleton<RegisterLicenseDialogViewModel>().
                AddTransient<EditCredentialsDialogViewModel>().
                AddTransient<UserBrowserViewModel>().
                AddTransient<SelectContainerDialogViewModel>();

            // Application
            services.AddSingleton<MainWindow>().AddSingleton<UserSettingsHelper>().AddSingleton<LicenseHelper>();

            // Logging profiles
            services.AddLogging(loggingBuilder =>
            {
                // configure Logging with NLog
                loggingBuilder.ClearProviders();
                // Debug is the floor passed to NLog. NLog's own rules can still filter higher.
                loggingBuilder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
                // NLog reads its configuration from the same IConfiguration as settings.json.
                loggingBuilder.AddNLog(config);
            });

            // supress logging if no config is loaded (there is no nlog-config) or the nlog-config is invalid
            if (LogManager.Configuration == null)
            {
                // Logging is suspended only once here. Any later configuration load does not
                // resume it by itself.
                LogManager.SuspendLogging();
            }
        }

        /// <summary>
        /// MainWindow is a singleton, so this shows the same instance that DI constructed.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Get the main window.
            MainWindow? mainwindow = ServiceProvider.GetService<MainWindow>();
            if (mainwindow != null) mainwindow.Show();
        }

        /// <summary>
        /// A single handler for all UI and rendering related exceptions.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // log system metrics
            LogSystemMetrics();

            // log the UI exception. NLog will automatically add the thread's stack trace.
            Logger.Error(e.Exception, "Unhandled UI exception");

            // For UI thread exceptions, it is generally safe to show a message
            // and let the application continue if the user wishes (e.Handled = true).
            // However, for rendering errors, it may be safer, though unpleasant, to exit gracefully or cleanly.
            MessageBox.Show("An unexpected rendering error occurred. The application needs to close.",
                            "Rendering Error", MessageBoxButton.OK, MessageBoxImage.Error);

            // Leaving the exception unhandled lets WPF terminate the process after the message
            // box. Setting true would keep the app running instead.
            e.Handled = false;
        }

        /// <summary>
        /// A single handler for any non-UI thread exceptions
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // log system metrics
            LogSystemMetrics();

            // ExceptionObject can be a non-Exception object thrown from non-CLR code, hence the
            // two logging paths.
            if (e.ExceptionObject != null && e.ExceptionObject is Exception exception)
            {
                Logger.Error(exception, "Unhandled non-UI exception");
            }
            else
            {
                // The process still terminates after this handler returns. Logging is the only
                // action possible.
                Logger.Error("Unhandled non-UI exception: {0}", e.ExceptionObject);
            }
        }

        /// <summary>
        /// A single handler for any non-UI thread exceptions
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            // log system metrics
            LogSystemMetrics();

            // Called from the finalizer thread, so logging here must not touch UI objects.
            Logger.Error(e.Exception, "Unobserved task exception");

            // Marking the exception observed stops the runtime from escalating it when
            // ThrowUnobservedTaskExceptions is enabled.
            e.SetObserved();
        }

        /// <summary>
        /// A handler for when when Application.Exit() is called for a controlled termination
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Logging must happen before Shutdown. Messages logged after Shutdown are dropped.
            Logger.Info("Application is exiting with code {0}", e.ApplicationExitCode);

            // ensure all buffers are flushed
            LogManager.Shutdown();
        }

        /// <summary>
        /// A handler for when the process is ended externally via the task manager or a OS shutdown and there is no time to cleanly exit
        /// </summary>
        private void CurrentDomain_ProcessExit(object? sender, EventArgs e)
        {
            // This may run after LogManager.Shutdown from Application_Exit, in which case the
            // message is not written.
            Logger.Info("Process is exiting");
        }


        /// <summary>
        /// Logs system metrics 
        /// </summary>
        private void LogSystemMetrics()
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Integer division truncates. For example, 157,286,400 bytes gives 150 MB, and
            // anything under 1 MB logs 0.
            Logger.Info("Process Memory Usage: {0} MB", currentProcess.PrivateMemorySize64 / 1024 / 1024);
            Logger.Info("Thread Count: {0}", currentProcess.Threads.Count);
        }
    }
}
