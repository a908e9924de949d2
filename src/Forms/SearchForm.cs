/*
 * Lists videos matching optional dates and a tracking number, and opens or deletes the selected
 * one. Searching, opening and deleting all go through Run, which shows any exception in a message
 * box. Each grid row carries its PackageVideo in Tag, which Selected reads back. Opening converts
 * the chosen file to MP4 on demand and hands it to the shell; deleting removes the local record,
 * then asks the upload service to remove the server copy, and refreshes the list.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Forms;

public class SearchForm : Form
{
    private readonly IVideoService _videoService;
    private readonly IVideoUploadService _uploadService;
    /// <summary>
    /// The check box lets either end of the range be left open: an unchecked picker sends null.
    /// </summary>
    private readonly DateTimePicker dtpFrom = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Width = 130 };
    private readonly DateTimePicker dtpTo = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Width = 130 };
    private readonly TextBox txtTracking = new() { Width = 180 };
    private readonly Label lblCount = new() { AutoSize = true, Margin = new Padding(10, 8, 0, 0) };
    private readonly DataGridView dgvVideos = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, MultiSelect = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = SystemColors.Window,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells
    };

    public SearchForm(IServiceProvider services)
    {
        _videoService = services.GetRequiredService<IVideoService>();
        _uploadService = services.GetRequiredService<IVideoUploadService>();
        Text = "Tìm kiếm video";
        Size = new Size(1150, 600);
        StartPosition = FormStartPosition.CenterScreen;

        foreach (var h in new[] { "Mã vận đơn", "Ngày ghi", "Thời lượng (giây)", "Trạng thái", "Upload", "Video ghép", "Góc rộng", "Cận cảnh" })
            dgvVideos.Columns.Add(h, h);
        // Double-clicking opens the current row's video the same way as the open button.
        dgvVideos.CellDoubleClick += (s, e) => Run(OpenAsync);
        txtTracking.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Run(SearchAsync); };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(5) };
        bar.Controls.AddRange(new Control[]
        {
            Caption("Từ ngày:"), dtpFrom, Caption("Đến ngày:"), dtpTo, Caption("Mã vận đơn:"), txtTracking,
            Btn("🔍 Tìm kiếm", SearchAsync), Btn("▶ Mở video", OpenAsync), Btn("🗑 Xóa", DeleteAsync), lblCount
        });
        Controls.Add(dgvVideos);
        Controls.Add(bar);
        Load += (s, e) => Run(SearchAsync);
    }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(8, 8, 0, 0) };

    private Button Btn(string text, Func<Task> action)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (s, e) => Run(action);
        return button;
    }

    /// <summary>
    /// async void so it fits event handlers; exceptions from the awaited action are caught here and
    /// shown.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Null when no row is current or the current row has no video in its Tag.
    /// </summary>
    private PackageVideo? Selected => dgvVideos.CurrentRow?.Tag as PackageVideo;

    private async Task SearchAsync()
    {
        // Only checked pickers add a bound; the tracking text is passed as typed.
        var videos = await _videoService.SearchVideosAsync(dtpFrom.Checked ? dtpFrom.Value : null,
            dtpTo.Checked ? dtpTo.Value : null, txtTracking.Text);
        dgvVideos.Rows.Clear();
        foreach (var v in videos)
        {
            // Any status other than the four listed shows as "Chờ".
            var status = v.Status switch
            {
                PackagingStatus.Recording => "Đang ghi", PackagingStatus.Completed => "Hoàn tất",
                PackagingStatus.Error => "Lỗi", PackagingStatus.Cancelled => "Đã hủy", _ => "Chờ"
            };
            // A failed upload shows its stored error after "Lỗi: ".
            var upload = v.UploadStatus switch
            {
                VideoUploadStatus.Uploaded => "Đã upload", VideoUploadStatus.Failed => "Lỗi: " + v.UploadError, _ => "Chưa upload"
            };
            var row = dgvVideos.Rows.Add(v.TrackingNumber, v.CreatedDate.ToString("dd/MM/yyyy HH:mm:ss"), v.VideoDuration, status, upload,
                v.CompositeVideoPath, v.WideAngleVideoPath, v.CloseUpVideoPath);
            // Storing the entity lets open and delete act on the row's video without parsing cell
            // text.
            dgvVideos.Rows[row].Tag = v;
        }
        lblCount.Text = $"Tìm thấy {videos.Count} video";
    }

    private async Task OpenAsync()
    {
        if (Selected is not { } v) return;
        // The composite video is preferred when its file exists; otherwise the wide-angle path is
        // used.
        var path = File.Exists(v.CompositeVideoPath) ? v.CompositeVideoPath! : v.WideAngleVideoPath;
        // A false result is reported as a missing file; only the MP4 path is used afterwards.
        var (ok, mp4, _) = await _videoService.ConvertToMp4OnDemandAsync(path);
        if (!ok)
        {
            MessageBox.Show(this, $"Không tìm thấy file video:\n{path}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // UseShellExecute lets Windows open the .mp4 with its default player.
        try { Process.Start(new ProcessStartInfo(mp4) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Không mở được trình phát ({ex.Message}). File video:\n{mp4}", "Mở video", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private async Task DeleteAsync()
    {
        if (Selected is not { } v || MessageBox.Show(this, $"Xóa video {v.TrackingNumber} trên máy và trên server?", "Xác nhận",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        await _videoService.DeleteVideoAsync(v.Id);
        // A failed server deletion is reported only for videos marked as uploaded.
        if (!await _uploadService.DeleteVideoOnServerAsync(v.Id) && v.UploadStatus == VideoUploadStatus.Uploaded)
            MessageBox.Show(this, "Đã xóa trên máy nhưng chưa xóa được trên server.", "Cảnh báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Reloads the list with the current filters so the deleted row disappears.
        await SearchAsync();
    }
}
