/*
 * Records one clip per tracking number, taken from scanned frames or typed codes. StartAsync opens
 * a PackagingSession and starts the camera preview; each frame goes through OnFrame, which scans
 * for a code on the camera thread and then, on the UI thread, shows the frame and either starts a
 * new clip through HandleCodeAsync or stops the current clip once no code has been seen for the
 * timeout. StopClipAsync finalises a clip and leaves post-processing to a background task.
 * User-triggered work runs through RunAsync, whose _busy flag lets one operation run at a time,
 * and closing waits for it before ending the session.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Data;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Forms;

/// <summary>
/// Ghi hình camera USB: mỗi mã vận đơn (quét hoặc nhập tay) là một clip
/// </summary>
public class RecordForm : Form
{
    private readonly IServiceProvider _services;
    private readonly IVideoService _video;
    private readonly CameraService _camera;
    private readonly QrScanService _qr;
    private readonly SoundService _sound;
    /// <summary>
    /// Configured wide and close-up camera inputs; an empty close-up setting puts the public
    /// constructor into single-camera mode.
    /// </summary>
    private readonly string _wide, _close;
    private readonly bool _single;
    private readonly ComboBox cboStation = new() { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "StationName" };
    private readonly TextBox txtOperator = new() { Width = 140 }, txtTracking = new() { Width = 200, Enabled = false };
    private readonly Button btnStart = new() { Text = "▶ Bắt đầu", AutoSize = true }, btnStop = new() { Text = "■ Dừng", AutoSize = true, Enabled = false };
    private readonly Label lblCount = L(""), lblStatus = L("");
    private readonly PictureBox picWide = Pic(), picClose = Pic();
    private PackagingSession? _session;
    private PackageVideo? _current;
    /// <summary>
    /// The last code handled; a repeated scan of it is ignored until a different code is handled or
    /// a manual entry clears it.
    /// </summary>
    private string? _lastCode;
    /// <summary>
    /// Time of the latest detected code, used for the no-scan timeout in OnFrame.
    /// </summary>
    private DateTime _lastScan;
    /// <summary>
    /// _busy keeps RunAsync operations from overlapping; _closing blocks new codes once closing has
    /// begun.
    /// </summary>
    private bool _busy, _closing;

    public RecordForm(IServiceProvider services)
        : this(services, services.GetRequiredService<CameraService>(), string.IsNullOrWhiteSpace(services.GetRequiredService<IConfiguration>()["Camera:CloseUpInput"])) { }

    /// <summary>camera: USB (CameraService) or a station's IP cameras (RecordIPForm)</summary>
    protected RecordForm(IServiceProvider services, CameraService camera, bool single)
    {
        _services = services;
        _video = Get<IVideoService>();
        _camera = camera;
        _qr = Get<QrScanService>();
        _sound = Get<SoundService>();
        _wide = Get<IConfiguration>()["Camera:WideInput"];
        _close = Get<IConfiguration>()["Camera:CloseUpInput"];
        _single = single;

        Text = "Ghi hình (USB)";
        Size = new Size(1280, 720);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(5) };
        bar.Controls.AddRange(new Control[] { L("Bàn:"), cboStation, L("Nhân viên:"), txtOperator, btnStart, btnStop, L("Mã vận đơn:"), txtTracking, lblCount, lblStatus });
        picClose.Dock = DockStyle.Right;
        picClose.Width = 635;
        Controls.Add(picWide);
        // In single mode the close-up view is never added and the wide view fills the whole area.
        if (!_single) Controls.Add(picClose);
        Controls.Add(bar);

        Load += async (s, e) => await RunAsync(async () =>
        {
            await DbAsync(async db => cboStation.DataSource = await db.PackagingStations.Where(x => x.IsActive).OrderBy(x => x.StationName).ToListAsync());
            await UpdateCountAsync();
        });
        btnStart.Click += async (s, e) => await RunAsync(StartAsync);
        btnStop.Click += async (s, e) => await RunAsync(StopClipAsync);
        txtTracking.KeyDown += async (s, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            var code = txtTracking.Text.Trim();
            txtTracking.Clear();
            // Manual entry clears _lastCode so a code can be typed again on purpose right after it
            // was scanned.
            _lastCode = null;
            if (code == "") { _sound.PlayError(); Warn("Mã vận đơn không được để trống."); }
            else await HandleCodeAsync(code);
        };
        FormClosing += OnClosing;
    }

    private T Get<T>() => _services.GetRequiredService<T>();
    private static Label L(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(8, 8, 0, 0) };
    private static PictureBox Pic() => new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };

    private async Task UpdateCountAsync() =>
        lblCount.Text = $"Hôm nay: {await Get<DailyOrderCounter>().GetTodayCountAsync()} đơn";

    private async Task StartAsync()
    {
        if (cboStation.SelectedItem is not PackagingStation station) { Warn("Vui lòng chọn bàn đóng gói."); return; }
        var (wide, close) = CameraInputs(station);
        if (string.IsNullOrWhiteSpace(wide)) { Warn("Chưa cấu hình camera."); return; }
        // The session row is saved before the preview starts, so clips created later can refer to
        // its Id.
        _session = new PackagingSession { StationId = station.Id, Operator = txtOperator.Text, Status = PackagingStatus.Recording };
        await DbAsync(db => { db.Add(_session); return db.SaveChangesAsync(); });
        // Subscribed only here and removed in OnClosing.
        _camera.FrameReceived += OnFrame;
        _camera.StartPreview(wide!, _single ? null : close);
        // Station, operator and start stay locked for the rest of the form's life; the session
        // ends only when the form closes.
        btnStart.Enabled = cboStation.Enabled = txtOperator.Enabled = false;
        btnStop.Enabled = txtTracking.Enabled = true;
        lblStatus.Text = "Đang chờ mã vận đơn...";
        txtTracking.Focus();
    }

    /// <summary>FFmpeg inputs of the station's cameras</summary>
    protected virtual (string? wide, string? close) CameraInputs(PackagingStation station) => (_wide, _close);

    private async Task DbAsync(Func<AppDbContext, Task> work)
    {
        // Each call gets a fresh scope and context, so nothing tracked in one call carries over;
        // OnClosing therefore uses Update to save the session again.
        using var scope = _services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    // Luồng camera: quét mã, vẽ khung, NO_SCAN_TIMEOUT
    private void OnFrame(bool closeUp, Bitmap frame)
    {
        // Decoding runs on the camera thread so it does not hold up the UI thread.
        var code = _qr.TryScan(frame);
        try
        {
            BeginInvoke(new Action(async () =>
            {
                var box = closeUp ? picClose : picWide;
                box.Image?.Dispose();
                box.Image = frame;
                // Every detected code refreshes _lastScan, even one that HandleCodeAsync then
                // ignores, so a label kept in view keeps its clip running; e.g. with a 3000 ms
                // timeout, a frame without a code 3.1 s after the last one stops the clip.
                if (code != null) { _lastScan = DateTime.Now; await HandleCodeAsync(code); }
                else if (_current != null && (DateTime.Now - _lastScan).TotalMilliseconds > _qr.NoScanTimeoutMs) await RunAsync(StopClipAsync);
            }));
        }
        catch (InvalidOperationException) { frame.Dispose(); }
    }

    private async Task HandleCodeAsync(string code)
    {
        // Codes are ignored while closing, when they match the clip being recorded, or when they
        // match the last handled code.
        if (_closing || code == _current?.TrackingNumber || code == _lastCode) return;
        await RunAsync(async () =>
        {
            // Set before any await so scans of the same code during the duplicate prompt are
            // ignored.
            _lastCode = code;
            // The previous clip always ends before a new one starts, so clips never overlap.
            await StopClipAsync();
            if (await _video.IsTrackingNumberExistsAsync(code))
            {
                _sound.PlayError();
                // Declining leaves no clip running, since the previous one was already stopped
                // above.
                if (MessageBox.Show(this, $"Mã vận đơn {code} đã có video.\nGhi hình lại?", "Trùng mã", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            var video = await _video.StartVideoAsync(_session.Id, code);
            // Each camera records to the .avi path derived from the video's stored path; in single
            // mode no close-up file is written.
            _camera.StartRecording(_video.GetVideoPaths(video.WideAngleVideoPath).aviPath, _single ? null : _video.GetVideoPaths(video.CloseUpVideoPath).aviPath);
            // _current is set only after recording starts, so a failure above leaves nothing for
            // StopClipAsync to stop.
            _current = video;
            _lastScan = DateTime.Now;
            _sound.PlayScan();
            lblStatus.Text = "● Đang ghi: " + code;
        });
    }

    private async Task StopClipAsync()
    {
        if (_current is not { } video) return;
        // Cleared before the awaits so a second stop, such as the timeout and the button together,
        // returns early.
        _current = null;
        await _camera.StopRecordingAsync();
        await _video.StopVideoAsync(video.Id);
        lblStatus.Text = "✔ Đã lưu: " + video.TrackingNumber;
        await UpdateCountAsync();
        _sound.PlaySuccess();
        // Post-processing runs without being awaited so the UI stays free; the flag tells it
        // whether a close-up recording exists.
        _ = Task.Run(() => _video.PostProcessAsync(Get<IVideoUploadService>(), video, !_single));
    }

    private async Task RunAsync(Func<Task> work)
    {
        // Calls that arrive while another operation runs are dropped, not queued.
        if (_busy) return;
        _busy = true;
        try { await work(); }
        catch (Exception ex) { Warn(ex.Message); }
        finally { _busy = false; }
    }

    private void Warn(string text) => MessageBox.Show(this, text, "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// With an open session the first close is cancelled so the clip and session can be finished
    /// asynchronously; Close at the end re-enters here and returns early because _closing is set.
    /// </summary>
    private async void OnClosing(object? sender, FormClosingEventArgs e)
    {
        if (_session == null || _closing) return;
        e.Cancel = _closing = true;
        while (_busy) await Task.Delay(100);
        await RunAsync(async () =>
        {
            await StopClipAsync();
            _camera.FrameReceived -= OnFrame;
            _camera.Stop();
            _session.Status = PackagingStatus.Completed;
            _session.EndTime = DateTime.Now;
            await DbAsync(db => { db.Update(_session); return db.SaveChangesAsync(); });
        });
        // RunAsync catches cleanup errors and shows them, so the form still closes after a
        // failure.
        Close();
    }
}
