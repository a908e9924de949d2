/*
 * Follows a clip through its life on disk and in the database. A session and clip are started, and
 * ffmpeg writes short test AVIs at the paths the service reports. The tests then check stopping,
 * compositing, thumbnails, search, deletion and orphan cleanup against the files and rows left
 * behind. Each test gets its own host, folder and database, which Dispose releases.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Tests;

public class VideoServiceTests : IDisposable
{
    private static void Register(ServiceCollection s) => s.AddSingleton<IStorageService, StorageService>().AddSingleton<IVideoService, VideoService>();
    private readonly TestHost _host = new(register: Register);
    private IVideoService Svc => _host.Services.GetRequiredService<IVideoService>();
    public void Dispose() => _host.Dispose();

    private async Task<PackageVideo> Start(string tracking)
    {
        using var db = _host.NewDb();
        var session = new PackagingSession();
        db.PackagingSessions.Add(session);
        await db.SaveChangesAsync();
        return await Svc.StartVideoAsync(session.Id, tracking);
    }

    private static string Run(string exe, string args)
    {
        // Only standard output is redirected, and ReadToEnd returns once the tool closes it.
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        return p.StandardOutput.ReadToEnd().Trim();
    }

    /// <summary>
    /// Writes a 2-second, 10 fps MJPEG test pattern, width by 240, to the AVI path that the service
    /// derives from dbPath.
    /// </summary>
    private string Record(string dbPath, int width)
    {
        var avi = Svc.GetVideoPaths(dbPath).aviPath;
        Run("ffmpeg", $"-v error -y -f lavfi -i testsrc=size={width}x240:rate=10 -t 2 -c:v mjpeg \"{avi}\"");
        return avi;
    }

    [Fact]
    public async Task Recording_is_stopped_composited_and_thumbnailed()
    {
        // The expected SPX01_ prefix under Videos and today's date shows that the padding is
        // trimmed before the path is built.
        var video = await Start(" SPX01 ");
        Assert.Equal(PackagingStatus.Recording, video.Session!.Status);
        Assert.StartsWith(Path.Combine(_host.Folder, "Videos", $"{DateTime.Now:yyyy-MM-dd}", "SPX01_"), video.CloseUpVideoPath);
        var wideAvi = Record(video.WideAngleVideoPath, 640);
        Record(video.CloseUpVideoPath, 320);

        var stopped = await Svc.StopVideoAsync(video.Id);
        Assert.Equal(PackagingStatus.Completed, stopped.Status);
        Assert.Equal(PackagingStatus.Pending, stopped.Session!.Status);
        Assert.True(stopped.FileSize > 0 && stopped.EndTime >= stopped.StartTime);

        var composite = await Svc.CompositeVideosAsync(video.Id);
        Assert.EndsWith("_composite.mp4", composite);
        // The composite reports the 640x240 size of the wide recording and the full 2 seconds of
        // the inputs.
        Assert.Equal("640,240\n2.000000", Run("ffprobe", $"-v error -show_entries stream=width,height:format=duration -of csv=p=0 \"{composite}\""));
        // After compositing, both MP4 paths stored on the row exist and the wide AVI is gone.
        Assert.True(File.Exists(video.WideAngleVideoPath) && File.Exists(video.CloseUpVideoPath) && !File.Exists(wideAvi));
        Assert.True(File.Exists(await Svc.GenerateThumbnailAsync(composite!, video.Id)));
    }

    [Fact]
    public Task Empty_tracking_number_is_refused() => Assert.ThrowsAsync<ArgumentException>(() => Svc.StartVideoAsync(Guid.NewGuid(), " "));

    [Fact]
    public Task No_clip_starts_without_room_for_its_maximum_size()
    {
        // A maximum of 1,000,000,000 MB (about 1,000 TB) cannot fit on the disk, so
        // StartVideoAsync must throw IOException.
        using var host = new TestHost(new() { ["Storage:CriticalFreeSpaceGB"] = "0", ["VideoStorage:MaxVideoSizeMB"] = "1000000000" }, Register);
        return Assert.ThrowsAsync<IOException>(() => host.Services.GetRequiredService<IVideoService>().StartVideoAsync(Guid.NewGuid(), "VN1"));
    }

    [Fact]
    public async Task Search_by_tracking_and_whole_days_then_delete()
    {
        var first = await Start("GHN111");
        await Start("GHN222");
        var avi = Record(first.WideAngleVideoPath, 320);
        // The lowercase fragment ghn1 finds GHN111 alone, so tracking search ignores case.
        Assert.Single(await Svc.SearchVideosAsync(null, null, "ghn1"));
        // An equal start and end date still covers the whole day, and an empty tracking filter
        // keeps both clips.
        Assert.Equal(2, (await Svc.SearchVideosAsync(DateTime.Today, DateTime.Today, "")).Count);
        Assert.Empty(await Svc.SearchVideosAsync(DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1), null));

        Assert.True(await Svc.DeleteVideoAsync(first.Id));
        Assert.False(File.Exists(avi));
        Assert.Null(await Svc.GetVideoByVideoIdAsync(first.Id));
        Assert.False(await Svc.DeleteVideoAsync(first.Id));
    }

    [Fact]
    public async Task Exists_needs_a_file_and_orphans_are_removed()
    {
        var video = await Start("VN9");
        // A row alone does not count; the tracking number counts only once its recording file
        // exists.
        Assert.False(await Svc.IsTrackingNumberExistsAsync("VN9"));
        var avi = Record(video.WideAngleVideoPath, 320);
        Assert.True(await Svc.IsTrackingNumberExistsAsync("VN9"));

        var orphan = Path.Combine(Path.GetDirectoryName(avi)!, "OLD_wide.mp4");
        File.WriteAllText(orphan, "x");
        // OLD_wide.mp4 belongs to no row and is the only file removed; the live clip's AVI in the
        // same folder stays.
        Assert.Equal(1, await Svc.CleanupOrphanedFilesAsync());
        Assert.True(File.Exists(avi) && !File.Exists(orphan));
    }
}
