/*
 * Covers automatic cleanup, video path choice, and settings with backups. Cleanup removes clips
 * first by age and then by total size, trims old backups and raises a low-disk warning. The video
 * base path falls back to the app data folder, with dated subfolders only when enabled. User
 * settings are merged over configuration defaults, saved and reloaded. A database backup brings
 * deleted rows back, and a zip without the database is refused.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Data;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Tests;

public class StorageTests
{
    [Fact]
    public async Task Cleanup_purges_old_then_oversize_clips_keeps_newest_and_backups_warns_low_disk()
    {
        // Clips older than 10 days go, the size cap is about a thousand bytes, two backups are
        // kept, and the free-space threshold is so high that any disk falls below it, forcing the
        // warning.
        using var host = new TestHost(new()
        {
            ["Storage:KeepLatestDays"] = "10", ["Storage:MaxTotalSizeGB"] = "0.000001",
            ["Storage:KeepBackups"] = "2", ["Storage:CriticalFreeSpaceGB"] = "100000000"
        }, s => s.AddSingleton<IStorageService, StorageService>().AddSingleton<IBackupRestoreService, BackupRestoreService>()
            .AddSingleton<INotificationService, NotificationService>().AddSingleton<IVideoService, VideoService>()
            .AddSingleton<IAutoCleanupService, AutoCleanupService>());
        var storage = host.Services.GetRequiredService<IStorageService>();
        Directory.CreateDirectory(Path.GetDirectoryName(storage.GetDatabasePath()));
        // A database file now exists at the path the storage service reports.
        File.WriteAllText(storage.GetDatabasePath(), "db");
        // Three existing backups, so trimming to two has something to remove.
        for (var i = 0; i < 3; i++) File.WriteAllText(Path.Combine(storage.GetBackupFolder(), Guid.NewGuid() + ".zip"), "");
        var session = new PackagingSession();
        // Clips aged 20, 5 and 1 days with sizes 9, 1000 and 500 bytes. Age removes the 20-day
        // clip, leaving 1500 bytes over the cap; dropping the older 1000-byte clip leaves the
        // 500-byte one.
        foreach (var (days, size) in new[] { (20, 9), (5, 1000), (1, 500) })
        {
            var file = Path.Combine(storage.GetVideoBasePath(), days + ".mp4");
            File.WriteAllBytes(file, new byte[size]);
            session.Videos.Add(new PackageVideo { TrackingNumber = "T" + days, WideAngleVideoPath = file, CreatedDate = DateTime.Now.AddDays(-days) });
        }
        using (var db = host.NewDb()) { db.PackagingSessions.Add(session); await db.SaveChangesAsync(); }
        LowDiskSpaceEventArgs? low = null;
        // Captures the warning's arguments to check the threshold it reports.
        host.Services.GetRequiredService<INotificationService>().LowDiskSpace += (o, e) => low = e;

        // Casts to the concrete type to run one cleanup pass directly.
        await ((AutoCleanupService)host.Services.GetRequiredService<IAutoCleanupService>()).RunCleanupAsync();

        using (var db = host.NewDb()) Assert.Equal(new[] { "T1" }, db.PackageVideos.Select(v => v.TrackingNumber).ToArray());
        // The deleted clips' files are removed from disk as well as their rows.
        Assert.Equal(new[] { "1.mp4" }, Directory.GetFiles(storage.GetVideoBasePath()).Select(Path.GetFileName));
        var zips = Directory.GetFiles(storage.GetBackupFolder());
        // Cleanup wrote a new packaging_backup_ zip, and after trimming it is among the two that
        // remain.
        Assert.Equal(2, zips.Length);
        Assert.Contains(zips, f => f.Contains("packaging_backup_"));
        Assert.Equal(100000000, low!.ThresholdGB);
    }

    /// <summary>
    /// Builds a StorageService from only the base path and daily-subfolder keys, without a host.
    /// </summary>
    private static StorageService Storage(string basePath, bool daily) => new(new ConfigurationBuilder().AddInMemoryCollection(
        new Dictionary<string, string?> { ["VideoStorage:BasePath"] = basePath, ["VideoStorage:DailySubfolders"] = daily.ToString() }).Build());

    [Fact]
    public void Video_path_defaults_to_app_data_and_is_dated_only_when_daily()
    {
        var dir = Path.Combine(Path.GetTempPath(), "prw-videos");
        var day = new DateTime(2024, 5, 6);
        // An empty base path falls back to Videos under the app data folder, even with daily
        // subfolders on.
        Assert.Equal(Path.Combine(StorageService.GetAppDataFolder(), "Videos"), Storage("", true).GetVideoBasePath());
        // With daily subfolders off, the date adds no subfolder.
        Assert.Equal(dir, Storage(dir, false).GetVideoPathForDate(day));
    }

    [Fact]
    public async Task Settings_merge_over_the_defaults_and_are_saved_and_a_backup_brings_old_rows_back()
    {
        using var host = new TestHost(new() { ["Storage:KeepLatestDays"] = "7" }, s => s.AddSingleton<IUserSettingsService, UserSettingsService>()
            .AddSingleton<IStorageService, StorageService>().AddSingleton<IBackupRestoreService, BackupRestoreService>());
        var settings = host.Services.GetRequiredService<IUserSettingsService>();
        // The file sets only CRF, so KeepLatestDays must still come from the host configuration,
        // where it is 7.
        File.WriteAllText(settings.GetSettingsFilePath(), "{\"VideoEncoding\":{\"CRF\":30}}");
        var s = settings.Load();
        Assert.Equal((7, 30), (s.Storage.KeepLatestDays, s.VideoEncoding.CRF));
        s.VideoStorage.MaxVideoSizeMB = 300;
        // The save and reload must keep the changed MaxVideoSizeMB.
        settings.Save(s);
        Assert.Equal(300, settings.Load().VideoStorage.MaxVideoSizeMB);

        var path = host.Services.GetRequiredService<IStorageService>().GetDatabasePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Opens the database at the storage service's path, which is the file the backup service
        // works on, rather than the host's test.db.
        AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite("Data Source=" + path).Options);
        // The app data folder is a fixed temp path shared across runs, so any earlier database is
        // deleted and recreated first.
        using (var db = Db()) { db.Database.EnsureDeleted(); db.Database.EnsureCreated(); db.Add(new PackagingStation { StationName = "Bàn 1" }); db.SaveChanges(); }
        var backup = host.Services.GetRequiredService<IBackupRestoreService>();
        var zip = await backup.CreateBackupAsync();
        // Rows are removed after the backup, so only the restore can bring them back.
        using (var db = Db()) { db.RemoveRange(db.PackagingStations); db.SaveChanges(); }
        Assert.True(await backup.RestoreBackupAsync(zip));
        // File.Create overwrites the backup with a zip holding only readme.txt; the restore must
        // refuse it and leave the restored row untouched.
        using (var z = new ZipArchive(File.Create(zip), ZipArchiveMode.Create)) z.CreateEntry("readme.txt");
        Assert.False(await backup.RestoreBackupAsync(zip));
        using (var db = Db()) Assert.Equal("Bàn 1", db.PackagingStations.Single().StationName);
    }
}
