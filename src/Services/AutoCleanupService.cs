/*
 * Runs a periodic maintenance pass on a timer. The pass makes a backup, prunes old backups, purges
 * old or excess videos, deletes orphaned files and raises a low-disk warning. Every step is
 * wrapped by Step, so a failing step is logged and the remaining steps still run. Start schedules
 * the passes and Stop ends them. Storage settings come from configuration, the interval at Start
 * and the limits at each pass. Video rows are read with a database context resolved from a scope
 * created just for that read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PackagingRecorderWin.Data;
using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Services;

public class AutoCleanupService : IAutoCleanupService
{
    /// <summary>
    /// Binary gigabyte in bytes, used to convert the configured GB limits.
    /// </summary>
    private const long GB = 1024L * 1024 * 1024;
    private readonly IServiceProvider _serviceProvider;
    private readonly IConfiguration _config;
    private readonly ILogger<AutoCleanupService> _logger;
    private readonly IStorageService _storage;
    private readonly IBackupRestoreService _backup;
    private readonly IVideoService _videos;
    private readonly INotificationService _notifications;
    private System.Threading.Timer? _timer;

    public AutoCleanupService(IServiceProvider serviceProvider, IConfiguration config, ILogger<AutoCleanupService> logger,
        IStorageService storage, IBackupRestoreService backup, IVideoService videos, INotificationService notifications)
    {
        _serviceProvider = serviceProvider;
        _config = config;
        _logger = logger;
        _storage = storage;
        _backup = backup;
        _videos = videos;
        _notifications = notifications;
    }

    public void Start()
    {
        // 첫 실행은 즉시 (스레드 풀에서), 이후 CleanupIntervalHours마다
        var interval = TimeSpan.FromHours(Math.Max(1, _config.GetValue("Storage:CleanupIntervalHours", 24)));
        // ??= keeps the first timer if Start is called again. The interval is read only here, and
        // values below one hour are raised to one hour (0 becomes 1 h). The callback discards the
        // returned task.
        _timer ??= new System.Threading.Timer(_ => _ = RunCleanupAsync(), null, TimeSpan.Zero, interval);
    }

    public void Stop()
    {
        // Disposing the timer stops further callbacks. A pass that is already running carries on.
        _timer?.Dispose();
        _timer = null;
    }

    public async Task RunCleanupAsync()
    {
        _logger.LogInformation("Auto cleanup started");
        // The backup step runs before any step in the pass that deletes files.
        await Step("Backup", async () => _logger.LogInformation("Backup: {Path}", await _backup.CreateBackupAsync()));
        await Step("Old backups", () =>
        {
            _backup.DeleteOldBackups(_config.GetValue("Storage:KeepBackups", 7));
            return Task.CompletedTask;
        });
        await Step("Purge videos", PurgeVideosAsync);
        await Step("Orphaned files", async () => _logger.LogInformation("Orphaned files deleted: {Count}", await _videos.CleanupOrphanedFilesAsync()));
        await Step("Disk space", () =>
        {
            var free = _storage.GetAvailableFreeSpace();
            var critical = _config.GetValue("Storage:CriticalFreeSpaceGB", 5L);
            // critical is in GB and free is in bytes. For example, critical 5 warns when free
            // space is below 5,368,709,120 bytes. The logged and reported free value is truncated
            // to whole GB.
            if (free < critical * GB)
            {
                _logger.LogWarning("Low disk space: {Free} GB < {Critical} GB", free / GB, critical);
                _notifications.RaiseLowDiskSpace(free / GB, critical);
            }
            return Task.CompletedTask;
        });
        _logger.LogInformation("Auto cleanup finished");
    }

    private async Task Step(string name, Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { _logger.LogError(ex, "Auto cleanup step failed: {Step}", name); }
    }

    // KeepLatestDays보다 오래된 영상, 그 다음 총 용량이 MaxTotalSizeGB 이하가 될 때까지 오래된 순으로 삭제
    private async Task PurgeVideosAsync()
    {
        var cutoff = DateTime.Now.AddDays(-_config.GetValue("Storage:KeepLatestDays", 30));
        var maxBytes = (long)(_config.GetValue("Storage:MaxTotalSizeGB", 100.0) * GB);
        List<PackageVideo> videos;
        using (var scope = _serviceProvider.CreateScope())
            videos = await scope.ServiceProvider.GetRequiredService<AppDbContext>().PackageVideos
                .AsNoTracking().OrderBy(v => v.CreatedDate).ToListAsync();
        // Each video's size is summed from its files on disk, falling back to the stored FileSize.
        var total = videos.Sum(SizeOf);
        var purged = 0;
        foreach (var v in videos)
        {
            // Because the list is oldest-first, the loop stops at the first video that is inside
            // the age window while the total is within the limit. For example, with a 100 GB
            // limit, a 120 GB total and all videos recent, the oldest videos are deleted until the
            // total is 100 GB or less.
            if (v.CreatedDate >= cutoff && total <= maxBytes) break;
            var size = SizeOf(v);
            // Only a successful delete lowers the total and the purge count. After a failed delete
            // the total is unchanged, so the loop moves on to newer videos.
            if (await _videos.DeleteVideoAsync(v.Id))
            {
                total -= size;
                purged++;
            }
        }
        _logger.LogInformation("Purged {Count} videos, total now {Total} bytes", purged, total);
    }

    private static long SizeOf(PackageVideo v)
    {
        // File.Exists drops null and missing paths, and Distinct stops a path listed twice from
        // being counted twice.
        var onDisk = new[] { v.WideAngleVideoPath, v.CloseUpVideoPath, v.CompositeVideoPath }
            .Where(File.Exists).Distinct().Sum(p => new FileInfo(p!).Length);
        return onDisk > 0 ? onDisk : v.FileSize;
    }
}
