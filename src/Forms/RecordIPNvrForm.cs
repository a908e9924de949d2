/*
 * Marks the start and end of each parcel by tracking number, then fetches that time span from an
 * NVR channel and stores it as the parcel's video. Entering a code closes any open parcel and
 * opens a new one, starting a new session when the station or operator changes. StopParcel does
 * the NVR download, save and post-processing on a worker thread. Progress and errors from each
 * step go to the log list, newest first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Data;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Forms;

/// <summary>Ghi hình qua NVR: đánh dấu đầu/cuối từng đơn, rồi tải đoạn đó từ NVR và lưu</summary>
public class RecordIPNvrForm : Form
{
    private readonly IServiceProvider _services;
    private readonly IVideoService _video;
    private readonly ComboBox cboStation = new() { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "StationName" };
    private readonly TextBox txtOperator = new() { Text = Environment.UserName };
    private readonly NumericUpDown numChannel = new() { Minimum = 1, Maximum = 128, Width = 60 };
    private readonly TextBox txtTracking = new() { Width = 200 };
    private readonly ListBox lstLog = new() { Dock = DockStyle.Fill };
    private PackagingSession? _session;
    /// <summary>
    /// The open parcel: video Id, code, local start time and the NVR channel chosen at the start;
    /// null when no parcel is open.
    /// </summary>
    private (Guid Id, string Tracking, DateTime Start, int Channel)? _current;

    public RecordIPNvrForm(IServiceProvider services)
    {
        _services = services;
        _video = services.GetRequiredService<IVideoService>();
        Text = "Ghi hình qua NVR";
        Size = new Size(900, 500);
        StartPosition = FormStartPosition.CenterParent;
        var stop = new Button { Text = "⏹ Dừng", AutoSize = true };
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        foreach (var (label, c) in new (string, Control)[] { ("Bàn", cboStation), ("Nhân viên", txtOperator), ("Kênh NVR", numChannel), ("Mã vận đơn (Enter)", txtTracking), ("", stop) })
            top.Controls.AddRange(new[] { new Label { Text = label, AutoSize = true, Margin = new Padding(8, 7, 0, 0) }, c });
        Controls.Add(lstLog);
        Controls.Add(top);

        // The default channel equals the station Id capped at the picker maximum, e.g. station 5
        // gives channel 5 and station 200 gives 128.
        cboStation.SelectedIndexChanged += (s, e) => numChannel.Value = cboStation.SelectedItem is PackagingStation st ? Math.Min(st.Id, 128) : 1;
        txtTracking.KeyDown += async (s, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await StartParcelAsync();
        };
        stop.Click += (s, e) => StopParcel();
        Load += async (s, e) =>
        {
            using var db = Db();
            cboStation.DataSource = await db.PackagingStations.Where(x => x.IsActive).OrderBy(x => x.Id).ToListAsync();
        };
        // The last parcel's stop is started without awaiting, and the session is closed with no
        // successor.
        FormClosed += async (s, e) => { _ = StopParcel(); await SaveSessionAsync(null); };
    }

    /// <summary>
    /// Each call gets its context from a new DI scope.
    /// </summary>
    private AppDbContext Db() => _services.CreateScope().ServiceProvider.GetRequiredService<AppDbContext>();

    // Đóng phiên hiện tại, mở phiên mới (nếu có)
    private async Task SaveSessionAsync(PackagingSession? next)
    {
        using var db = Db();
        if (_session != null)
        {
            // Attach makes the stored session tracked again, so the status and end time set next
            // are saved in the same SaveChanges that adds the next session.
            db.Attach(_session);
            _session.Status = PackagingStatus.Completed;
            _session.EndTime = DateTime.Now;
        }
        if (next != null) db.Add(next);
        await db.SaveChangesAsync();
        _session = next;
    }

    private async Task StartParcelAsync()
    {
        // Taken before any work so the parcel starts at the moment Enter was pressed.
        var start = DateTime.Now;
        var tracking = txtTracking.Text.Trim();
        txtTracking.Clear();
        if (tracking == "" || cboStation.SelectedItem is not PackagingStation st)
        {
            Log("⚠ Chọn bàn và nhập mã vận đơn");
            return;
        }
        // The previous parcel is finished in the background; its end time is whatever
        // StopVideoAsync records when that task runs.
        _ = StopParcel();
        try
        {
            // A new session starts when none exists or the station or operator text differs, e.g.
            // changing only the operator name at the same station opens a new session.
            if (_session?.StationId != st.Id || _session.Operator != txtOperator.Text)
                await SaveSessionAsync(new() { StationId = st.Id, Operator = txtOperator.Text, Status = PackagingStatus.Recording, StartTime = start });
            // The channel is captured now, so changing the picker mid-parcel does not affect this
            // parcel.
            _current = ((await _video.StartVideoAsync(_session!.Id, tracking)).Id, tracking, start, (int)numChannel.Value);
            Log($"▶ {tracking}: bắt đầu, kênh {numChannel.Value}");
        }
        catch (Exception ex)
        {
            Log($"❌ {tracking}: {ex.Message}");
        }
    }

    private Task StopParcel()
    {
        if (_current is not { } c) return Task.CompletedTask;
        _current = null;
        // Named by video Id so parcels being processed at the same time never share a temp file.
        var temp = Path.Combine(Path.GetTempPath(), c.Id + ".mp4");
        return Task.Run(async () =>
        {
            try
            {
                // The end time recorded by StopVideoAsync bounds the NVR download.
                var end = (await _video.StopVideoAsync(c.Id)).EndTime!.Value;
                Log($"⏹ {c.Tracking}: {c.Start:HH:mm:ss} - {end:HH:mm:ss}, đang tải...");
                if (!await _services.GetRequiredService<IDahuaNvrService>().DownloadVideoAsync(c.Channel, c.Start, end, temp))
                {
                    // A failed download removes the video record, so no parcel is left without
                    // footage.
                    await _video.DeleteVideoAsync(c.Id);
                    throw new Exception("tải từ NVR thất bại, đã bỏ đơn (xem log)");
                }
                var v = await _video.SaveVideoFromLocalFilesAsync(c.Id, temp, null);
                Log($"✅ {c.Tracking}: {v.VideoDuration}s → {v.WideAngleVideoPath}");
                await _video.PostProcessAsync(_services.GetRequiredService<IVideoUploadService>(), v, false);
            }
            catch (Exception ex)
            {
                Log($"❌ {c.Tracking}: {ex.Message}");
            }
            // Runs after both the success and the failure path.
            File.Delete(temp);
        });
    }

    private void Log(string text)
    {
        // Called from worker threads; the insert is queued onto the UI thread and skipped when the
        // form has no handle or is disposed.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => lstLog.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {text}")));
    }
}
