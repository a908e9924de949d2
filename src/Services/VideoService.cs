using System.Diagnostics;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PackagingRecorderWin.Data;
using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Services;

// Recorder writes GetVideoPaths(DB path).aviPath; composite/on-demand conversion makes the MP4s
public class VideoService(IServiceProvider serviceProvider, IStorageService storage, IConfiguration config, ILogger<VideoService> logger) : IVideoService
{
    private string Encoder => $"-c:v libx264 -preset {config["VideoEncoding:Preset"] ?? "ultrafast"} -crf {config["VideoEncoding:CRF"] ?? "28"} -pix_fmt yuv420p -movflags +faststart -an";
    private string Ffmpeg => config["FFmpeg:Path"] ?? "ffmpeg";

    public Task<PackageVideo> StartVideoAsync(Guid sessionId, string trackingNumber)
    {
        if (string.IsNullOrWhiteSpace(trackingNumber))
            throw new ArgumentException("Mã vận đơn trống", nameof(trackingNumber));
        trackingNumber = trackingNumber.Trim();
        if (!storage.EnsureSpaceAvailable(config.GetValue("VideoStorage:MaxVideoSizeMB", 500) * 1024L * 1024))
            throw new IOException("Ổ đĩa không đủ dung lượng trống để ghi video mới.");
        return WithDb(async db =>
        {
            var session = await db.PackagingSessions.FindAsync(sessionId) ?? throw new InvalidOperationException("Không có phiên");
            var now = DateTime.Now;
            var name = Path.Combine(storage.GetVideoPathForDate(now), $"{SafeName(trackingNumber)}_{now:yyyyMMdd_HHmmss}");
            var video = new PackageVideo
            {
                SessionId = sessionId, TrackingNumber = trackingNumber, Status = PackagingStatus.Recording, CreatedDate = now, StartTime = now,
                WideAngleVideoPath = name + "_wide.mp4", CloseUpVideoPath = name + "_close.mp4"
            };
            session.Status = PackagingStatus.Recording;
            db.PackageVideos.Add(video);
            await db.SaveChangesAsync();
            return video;
        });
    }

    public Task<PackageVideo> StopVideoAsync(Guid videoId) => WithDb(async db =>
    {
        var video = await Load(db, videoId);
        video.EndTime = DateTime.Now;
        Complete(video, (video.EndTime.Value - video.StartTime).TotalSeconds);
        await db.SaveChangesAsync();
        return video;
    });

    public Task<PackageVideo> SaveVideoFromLocalFilesAsync(Guid videoId, string wideAngleFilePath, string? closeUpFilePath) => WithDb(async db =>
    {
        var video = await Load(db, videoId);
        var wide = Place(wideAngleFilePath, video.WideAngleVideoPath);
        // 근접 없음: 광각 MP4가 근접 영상
        if (closeUpFilePath == null) video.CloseUpVideoPath = video.WideAngleVideoPath;
        else Place(closeUpFilePath, video.CloseUpVideoPath);
        video.EndTime ??= DateTime.Now;
        var probed = await RunAsync(config["Ffprobe:Path"] ?? "ffprobe", $"-v error -show_entries format=duration -of csv=p=0 {Q(wide)}");
        Complete(video, double.TryParse(probed, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : (video.EndTime.Value - video.StartTime).TotalSeconds);
        await db.SaveChangesAsync();
        return video;
    });

    public async Task<string?> GenerateThumbnailAsync(string videoPath, Guid videoId)
    {
        var source = Source(videoPath);
        if (source == null) return null;
        var thumb = Path.ChangeExtension(source, ".jpg");
        if (await RunAsync(Ffmpeg, $"-y -i {Q(source)} -vf thumbnail -frames:v 1 -q:v 3 {Q(thumb)}") == null) return null;
        await Update(videoId, v => v.ThumbnailPath = thumb);
        return thumb;
    }

    public Task<PackageVideo?> GetVideoByTrackingNumberAsync(string trackingNumber) => WithDb<PackageVideo?>(async db =>
        await db.PackageVideos.Where(v => v.TrackingNumber == trackingNumber).OrderByDescending(v => v.CreatedDate).FirstOrDefaultAsync());

    public Task<List<PackageVideo>> SearchVideosAsync(DateTime? fromDate, DateTime? toDate, string? trackingNumber) => WithDb(db =>
    {
        var query = db.PackageVideos.AsQueryable();
        var from = fromDate?.Date;
        var to = toDate?.Date.AddDays(1);
        if (from != null) query = query.Where(v => v.CreatedDate >= from);
        if (to != null) query = query.Where(v => v.CreatedDate < to);
        if (!string.IsNullOrWhiteSpace(trackingNumber))
            query = query.Where(v => EF.Functions.Like(v.TrackingNumber, $"%{trackingNumber!.Trim()}%"));
        return query.OrderByDescending(v => v.CreatedDate).ToListAsync();
    });

    public Task<bool> DeleteVideoAsync(Guid videoId) => WithDb(async db =>
    {
        var video = await db.PackageVideos.FindAsync(videoId);
        if (video == null) return false;
        foreach (var file in Files(video, true).Where(File.Exists)) TryDelete(file);
        db.PackageVideos.Remove(video);
        await db.SaveChangesAsync();
        return true;
    });

    public Task<PackageVideo?> GetVideoByVideoIdAsync(Guid videoId) => WithDb<PackageVideo?>(async db => await db.PackageVideos.FindAsync(videoId));

    public Task<int> CleanupOrphanedFilesAsync() => WithDb(async db =>
    {
        var known = new HashSet<string>((await db.PackageVideos.ToListAsync()).SelectMany(v => Files(v, true)).Select(Path.GetFullPath),
            StringComparer.OrdinalIgnoreCase);
        var orphans = Directory.EnumerateFiles(storage.GetVideoBasePath(), "*", SearchOption.AllDirectories)
            .Where(f => new[] { ".mp4", ".avi", ".jpg" }.Contains(Path.GetExtension(f).ToLowerInvariant()) && !known.Contains(Path.GetFullPath(f)));
        return orphans.ToList().Count(TryDelete);
    });

    public async Task<(bool success, string mp4Path, string trackingNumber)> ConvertToMp4OnDemandAsync(string videoPath)
    {
        var (mp4, avi) = GetVideoPaths(videoPath);
        var tracking = await WithDb(db => db.PackageVideos
            .Where(v => v.WideAngleVideoPath == mp4 || v.CloseUpVideoPath == mp4 || v.CompositeVideoPath == mp4)
            .Select(v => v.TrackingNumber).FirstOrDefaultAsync()) ?? "";
        if (File.Exists(mp4)) return (true, mp4, tracking);
        if (!File.Exists(avi)) return (false, mp4, tracking);
        var ok = await RunAsync(Ffmpeg, $"-y -i {Q(avi)} {Encoder} {Q(mp4)}") != null;
        if (!ok) TryDelete(mp4);
        return (ok, mp4, tracking);
    }

    public (string mp4Path, string aviPath) GetVideoPaths(string originalPath) =>
        (Path.ChangeExtension(originalPath, ".mp4"), Path.ChangeExtension(originalPath, ".avi"));

    public async Task<bool> IsTrackingNumberExistsAsync(string trackingNumber) =>
        (await WithDb(db => db.PackageVideos.Where(v => v.TrackingNumber == trackingNumber).ToListAsync()))
        .Any(v => Files(v, false).Any(File.Exists));

    public async Task<string?> CompositeVideosAsync(Guid videoId, string? trackingNumber = null)
    {
        var video = await GetVideoByVideoIdAsync(videoId);
        if (video == null) return null;
        var (wideMp4, wideAvi) = GetVideoPaths(video.WideAngleVideoPath);
        var (closeMp4, closeAvi) = GetVideoPaths(video.CloseUpVideoPath);
        var wide = Source(wideMp4);
        var close = closeMp4 == wideMp4 ? null : Source(closeMp4);
        if (wide == null) return null;
        string output, args = "";
        if (close == null)
        {
            // 카메라 1대: 광각 MP4 = 합성
            output = wideMp4;
            if (wide == wideAvi) args = $"-y -i {Q(wide)} {Encoder} {Q(wideMp4)}";
        }
        else
        {
            output = Path.Combine(Path.GetDirectoryName(wideMp4)!, $"{SafeName(trackingNumber ?? video.TrackingNumber)}_{video.StartTime:yyyyMMdd_HHmmss}_composite.mp4");
            // 근접(광각 폭 1/3)을 좌측 하단에 합성, AVI 원본도 MP4로 변환
            args = $"-y -i {Q(wide)} -i {Q(close)} -filter_complex \"[1:v][0:v]scale2ref=w=main_w/3:h=ow/a[c][m];[m][c]overlay=0:main_h-overlay_h[v]\" -map \"[v]\" {Encoder} {Q(output)}";
            if (wide == wideAvi) args += $" -map 0:v {Encoder} {Q(wideMp4)}";
            if (close == closeAvi) args += $" -map 1:v {Encoder} {Q(closeMp4)}";
        }
        if (args != "" && await RunAsync(Ffmpeg, args) == null)
        {
            TryDelete(output);
            return null;
        }
        TryDelete(wideAvi);
        TryDelete(closeAvi);
        await Update(videoId, v =>
        {
            v.CompositeVideoPath = output;
            if (close == null) v.CloseUpVideoPath = v.WideAngleVideoPath;
            v.FileSize = Size(v);
        });
        return output;
    }

    private async Task<T> WithDb<T>(Func<AppDbContext, Task<T>> action)
    {
        using var scope = serviceProvider.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    private Task<bool> Update(Guid videoId, Action<PackageVideo> change) => WithDb(async db =>
    {
        var video = await db.PackageVideos.FindAsync(videoId);
        if (video != null) change(video);
        return await db.SaveChangesAsync() > 0;
    });

    private static async Task<PackageVideo> Load(AppDbContext db, Guid videoId) =>
        await db.PackageVideos.Include(v => v.Session).FirstOrDefaultAsync(v => v.Id == videoId)
        ?? throw new InvalidOperationException("Không tìm thấy video");

    private static void Complete(PackageVideo v, double seconds)
    {
        v.VideoDuration = (int)Math.Round(seconds);
        v.FileSize = Size(v);
        v.Status = PackagingStatus.Completed;
        if (v.Session != null) v.Session.Status = PackagingStatus.Pending;
    }

    private static long Size(PackageVideo v) => Files(v, true).Where(File.Exists).Sum(f => new FileInfo(f).Length);

    // .mp4/.avi 양쪽 + 합성 (+ 썸네일)
    private static IEnumerable<string> Files(PackageVideo v, bool withThumbnail) =>
        new[] { v.WideAngleVideoPath, Path.ChangeExtension(v.WideAngleVideoPath, ".avi"), v.CloseUpVideoPath,
                Path.ChangeExtension(v.CloseUpVideoPath, ".avi"), v.CompositeVideoPath, withThumbnail ? v.ThumbnailPath : null }
        .Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).Distinct();

    // 실제 원본: .avi 우선
    private string? Source(string path)
    {
        var (mp4, avi) = GetVideoPaths(path);
        return File.Exists(avi) ? avi : File.Exists(mp4) ? mp4 : null;
    }

    private string Place(string source, string dbPath)
    {
        var (mp4, avi) = GetVideoPaths(dbPath);
        var target = Path.GetExtension(source).ToLowerInvariant() == ".avi" ? avi : mp4;
        if (Path.GetFullPath(source) != Path.GetFullPath(target)) File.Copy(source, target, true);
        return target;
    }

    private static string SafeName(string text) => string.Concat(text.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    private static string Q(string p) => $"\"{p}\"";

    private bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception ex) { logger.LogWarning(ex, "Không xóa được {Path}", path); return false; }
    }

    // 성공 시 stdout, 실패 시 null (stderr 기록)
    private async Task<string?> RunAsync(string exe, string args)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            })!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            await Task.Run(() => process.WaitForExit());
            if (process.ExitCode == 0) return await stdout;
            logger.LogError("{Exe} lỗi {Code}: {Args}\n{Error}", exe, process.ExitCode, args, await stderr);
        }
        catch (Exception ex) { logger.LogError(ex, "Không chạy được {Exe}", exe); }
        return null;
    }
}

public static class VideoPostProcessing
{
    /// <summary>Clip đã lưu: ghép, ảnh thu nhỏ, tải lên (lỗi chỉ ghi log)</summary>
    public static async Task PostProcessAsync(this IVideoService video, IVideoUploadService upload, PackageVideo clip, bool closeUp)
    {
        try
        {
            var composite = await video.CompositeVideosAsync(clip.Id, closeUp ? clip.TrackingNumber : null);
            await video.GenerateThumbnailAsync(composite ?? video.GetVideoPaths(clip.WideAngleVideoPath).aviPath, clip.Id);
            await upload.UploadVideoAsync(clip.Id);
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Post-processing {Tracking}", clip.TrackingNumber); }
    }
}
