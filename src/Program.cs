/*
 * Sets up the desktop application at startup. It builds configuration from the bundled settings
 * file plus an optional per-user override and configures a daily-rolling file logger. It registers
 * the services and forms in a dependency-injection container and keeps the built provider in a
 * static property so other code can resolve from it. Before any window opens, it ensures the local
 * SQLite database and its extra columns exist, exiting with a message box if that fails. Only then
 * does it start background cleanup, queue a retry of pending uploads and run the main form.
 */
using PackagingRecorderWin.Data;
using PackagingRecorderWin.Forms;
using PackagingRecorderWin.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Net.Http;

namespace PackagingRecorderWin
{
    internal static class Program
    {
        /// <summary>
        /// Assigned in Main once the container is built; reading it before that point gives null
        /// despite the null-forgiving initializer.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; } = null!;

        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();

            // Configuration
            var configBuilder = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
            // Optionally merge persisted user settings in %LocalAppData%\PackagingRecorder\user_settings.json
            var userSettingsPath = Path.Combine(GetAppDataFolder(), "user_settings.json");
            // The user file is added after appsettings.json, so any key it sets overrides the same
            // key from the bundled file; when the file is absent only bundled values apply.
            if (File.Exists(userSettingsPath))
                configBuilder.AddJsonFile(userSettingsPath, optional: true, reloadOnChange: true);
            var config = configBuilder.Build();

            // Logging
            var logDir = Path.Combine(GetAppDataFolder(), "Logs");
            // The trailing dash lets the rolling file sink put the date into the name, giving one
            // file per day plus numbered files when a day passes the size cap.
            var logPath = Path.Combine(logDir, "packaging-recorder-.log");

            // Each file is capped at 1 GiB (1024 × 1024 × 1024 bytes) before rolling to a new one,
            // and at most 10 files are retained, so logs stay around 10 GiB at most.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(logPath,
                             rollingInterval: RollingInterval.Day,
                             fileSizeLimitBytes: 1024L * 1024 * 1024,
                             retainedFileCountLimit: 10,
                             rollOnFileSizeLimit: true,
                             outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            // Services
            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(config);
            services.AddLogging(configure => configure.AddSerilog(dispose:true));
            var dataDir = Path.Combine(GetAppDataFolder(), "Data");
            Directory.CreateDirectory(dataDir);

            var dbPath = Path.Combine(dataDir, "packaging.db");
            // Cache=Shared lets connections within this process share one SQLite cache.
            var connectionString = $"Data Source={dbPath};Cache=Shared";
            // AddDbContext registers the context as scoped, so each created scope gets its own
            // instance, as the startup check below does.
            services.AddDbContext<AppDbContext>(options =>
                options.UseSqlite(connectionString));

            services.AddSingleton<IVideoService, VideoService>();
            services.AddSingleton<IPackagingService, PackagingService>();
            services.AddSingleton<ILicenseService, LicenseService>();
            services.AddTransient<CameraService>();
            services.AddSingleton<QrScanService>();
            services.AddSingleton<DailyOrderCounter>();
            services.AddSingleton<IStorageService, StorageService>();
            services.AddSingleton<IBackupRestoreService, BackupRestoreService>();
            services.AddSingleton<INotificationService, NotificationService>();
            services.AddSingleton<IAutoCleanupService, AutoCleanupService>();
            services.AddSingleton<SoundService>();
            services.AddTransient<IIPCameraService, IPCameraService>();
            services.AddSingleton<IUserSettingsService, UserSettingsService>();
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddScoped<BatchCameraService>();
            services.AddSingleton<IDahuaNvrService, DahuaNvrService>();

            // Video upload
            var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("PackagingRecorderWin/1.0 (+https://recorder-vendor.example)");
            services.AddSingleton(httpClient);
            services.AddSingleton<IVideoUploadService, VideoUploadService>();

            services.AddTransient<MainForm>();
            services.AddTransient<RecordForm>();
            services.AddTransient<SearchForm>();
            services.AddTransient<DashboardForm>();
            services.AddTransient<StationManagerForm>();
            services.AddTransient<LicenseForm>();
            services.AddTransient<SettingsForm>();
            services.AddTransient<RecordIPForm>();
            services.AddTransient<RecordBatchForm>();
            services.AddTransient<RecordIPNvrForm>();
            services.AddTransient<VideoDownloadForm>();

            // Registrations are fixed once the provider is built; anything added to the collection
            // afterwards is not seen.
            ServiceProvider = services.BuildServiceProvider();

            // Ensure database creation and lightweight migrations
            try
            {
                // The scope is disposed at the end of the try block, releasing the DbContext used
                // only for this setup.
                using var scope = ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                // Create database if it doesn't exist
                db.Database.EnsureCreated();

                // Apply lightweight, idempotent runtime migrations (add missing columns)
                db.EnsureUploadColumnsExist();

                Log.Information("Database ensured at {DbPath}", dbPath);
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Failed to create/ensure database. Application will exit.");
                // After showing the error text Main returns, so no background work starts and no
                // form opens.
                MessageBox.Show($"Lỗi khởi tạo cơ sở dữ liệu:\n{ex.Message}\n\nỨng dụng sẽ đóng.", "Lỗi nghiêm trọng", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Start auto cleanup (backup + purge) in background
            var cleanup = ServiceProvider.GetRequiredService<IAutoCleanupService>();
            // Cleanup starts only after the database check has succeeded.
            cleanup.Start();

            // Retry any pending video uploads from previous sessions (fire-and-forget)
            var uploadSvcStartup = ServiceProvider.GetRequiredService<IVideoUploadService>();
            // The task is discarded, so any exception it throws is not observed by Main and does
            // not stop startup; the retry runs alongside the main form.
            _ = Task.Run(() => uploadSvcStartup.RetryPendingUploadsAsync());

            // Run main form
            Application.Run(ServiceProvider.GetRequiredService<MainForm>());
        }

        private static string GetAppDataFolder()
        {
            // CreateDirectory does nothing when the folder already exists, so this helper can be
            // called repeatedly and each call returns the same path.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PackagingRecorder");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
