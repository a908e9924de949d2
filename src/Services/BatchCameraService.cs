/*
 * Records at every active station at once. StartAsync opens a recording session per station, gives
 * each station its own camera and scanner, and starts the previews. Each preview frame is scanned,
 * and a new code closes the station's current clip and opens the next one. Per-station state lives
 * in Station, where a semaphore serialises code handling so clip stops and starts never interleave
 * for one station. Finished clips are post-processed in background tasks, which StopAsync awaits
 * before it marks the sessions completed, saves them and clears the station list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PackagingRecorderWin.Data;
using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Services;

/// <summary>
/// 활성 스테이션 전체의 IP 카메라 동시 녹화: 스테이션마다 자체 스캔, 세션, 클립
/// </summary>
public class BatchCameraService(IServiceProvider services, IVideoService video, IVideoUploadService upload, IConfiguration config, ILogger<BatchCameraService> logger)
{
    /// <summary>
    /// Mutable per-station state shared by frame callbacks and code handlers. Current is the clip
    /// being recorded or null, LastScan is when a code was last handled, Post is the latest
    /// background post-processing task, and Lock admits one OnCodeAsync at a time.
    /// </summary>
    public class Station(PackagingStation info, IIPCameraService camera, QrScanService scanner, PackagingSession session)
    {
        public PackagingStation Info = info;
        public IIPCameraService Camera = camera;
        public QrScanService Scanner = scanner;
        public PackagingSession Session = session;
        public PackageVideo? Current;
        public DateTime LastScan;
        public Task Post = Task.CompletedTask;
        public SemaphoreSlim Lock = new(1, 1);
    }

    public List<Station> Stations { get; } = new();
    /// <summary>
    /// While true, new codes are ignored, but a null code still ends the current clip.
    /// </summary>
    private bool _stopping;
    /// <summary>(station, wide frame): the handler owns the frame</summary>
    public event Action<Station, Bitmap>? FrameReceived;
    public event Action<Station, string>? StatusChanged;

    public async Task StartAsync(string operatorName)
    {
        _stopping = false;
        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Only active stations are loaded, ordered by name, and that order becomes the order
            // of the Stations list.
            foreach (var info in await db.PackagingStations.Where(s => s.IsActive).OrderBy(s => s.StationName).ToListAsync())
            {
                var session = new PackagingSession { StationId = info.Id, Operator = operatorName, Status = PackagingStatus.Recording };
                db.PackagingSessions.Add(session);
                Stations.Add(new Station(info, services.GetRequiredService<IIPCameraService>(), new QrScanService(config), session));
            }
            // The sessions for all stations are saved together before any preview starts.
            await db.SaveChangesAsync();
        }
        foreach (var st in Stations)
        {
            var (wide, close) = st.Camera.GetInputs(st.Info);
            // The lambda captures st, so each camera's frames are routed to its own station.
            st.Camera.Camera.FrameReceived += (closeUp, frame) => OnFrame(st, closeUp, frame);
            st.Camera.Camera.StartPreview(wide, close);
        }
    }

    private void OnFrame(Station st, bool closeUp, Bitmap frame)
    {
        var code = st.Scanner.TryScan(frame);
        // A detected code switches clips. With no code, a clip that has run longer than
        // NoScanTimeoutMs since the last handled code is ended. The task is not awaited here; the
        // lock in OnCodeAsync orders concurrent calls.
        if (code != null) _ = OnCodeAsync(st, code);
        else if (st.Current != null && (DateTime.Now - st.LastScan).TotalMilliseconds > st.Scanner.NoScanTimeoutMs) _ = OnCodeAsync(st, null);
        // Close-up frames are only scanned, and they are disposed here, as are wide frames when
        // nothing subscribes. Otherwise the subscriber receives the wide frame.
        if (closeUp || FrameReceived == null) frame.Dispose();
        else FrameReceived(st, frame);
    }

    /// <summary>A new tracking number ends the station's clip and starts the next; null only ends it</summary>
    public async Task OnCodeAsync(Station st, string? code)
    {
        await st.Lock.WaitAsync();
        try
        {
            // A repeat of the current code, or any code while stopping, changes nothing. For
            // example, scanning A, A, B records one clip for A and then starts one for B.
            if (code != null && (_stopping || code == st.Current?.TrackingNumber)) return;
            st.LastScan = DateTime.Now;
            await StopClipAsync(st);
            if (code == null) return;
            // The duplicate check only changes the status text; recording starts either way.
            var exists = await video.IsTrackingNumberExistsAsync(code);
            var clip = await video.StartVideoAsync(st.Session.Id, code);
            // The encoders write the .avi paths derived from the clip's stored paths. A close-up
            // path is passed only when the camera has a close-up input.
            st.Camera.Camera.StartRecording(video.GetVideoPaths(clip.WideAngleVideoPath).aviPath,
                st.Camera.HasCloseUp ? video.GetVideoPaths(clip.CloseUpVideoPath).aviPath : null);
            // Current is set only after recording has started, so an exception above leaves the
            // station with no current clip.
            st.Current = clip;
            StatusChanged?.Invoke(st, (exists ? "⚠ Trùng mã, ghi lại: " : "● Đang ghi: ") + code);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Batch {Station} {Code}", st.Info.StationName, code);
            StatusChanged?.Invoke(st, "Lỗi: " + ex.Message);
        }
        finally { st.Lock.Release(); }
    }

    private async Task StopClipAsync(Station st)
    {
        if (st.Current is not { } clip) return;
        // Current is cleared before the awaits, so later calls never see a clip that is being
        // stopped.
        st.Current = null;
        await st.Camera.Camera.StopRecordingAsync();
        await video.StopVideoAsync(clip.Id);
        StatusChanged?.Invoke(st, "✔ Đã lưu: " + clip.TrackingNumber);
        // nền: ghép, ảnh thu nhỏ, tải lên (bàn ghi tiếp ngay)
        st.Post = Task.Run(() => video.PostProcessAsync(upload, clip, st.Camera.HasCloseUp));
    }

    public async Task StopAsync()
    {
        _stopping = true;
        foreach (var st in Stations)
        {
            // Ends the station's clip under its lock; _stopping already blocks new codes.
            await OnCodeAsync(st, null);
            st.Camera.Camera.Stop();
            st.Session.Status = PackagingStatus.Completed;
            st.Session.EndTime = DateTime.Now;
        }
        // Post holds the task from each station's most recent StopClipAsync, and all of these are
        // awaited before the sessions are saved.
        await Task.WhenAll(Stations.Select(s => s.Post));
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // UpdateRange attaches the session objects created at start to this new context and marks
        // them modified.
        db.PackagingSessions.UpdateRange(Stations.Select(s => s.Session));
        await db.SaveChangesAsync();
        Stations.Clear();
    }
}
