/*
 * Shows packing statistics for a chosen date range in a summary label and four read-only grids.
 * The constructor builds the layout, and both the form's Load event and the "Xem" button call
 * LoadDataAsync. LoadDataAsync asks IPackagingService for totals, per-operator performance, daily
 * video counts, active sessions and recent videos, then refills each grid through Fill. Any
 * failure during loading is shown in a message box instead of propagating.
 */
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Forms;

public class DashboardForm : Form
{
    /// <summary>
    /// Indexed by the integer value of a video's status in the recent-videos grid, so its order has
    /// to follow the status enum.
    /// </summary>
    private static readonly string[] StatusText = { "Chờ", "Đang ghi", "Hoàn thành", "Lỗi", "Đã hủy" };
    private readonly IPackagingService _service;
    /// <summary>
    /// The default range is the last seven days including today: today minus 6 through today.
    /// </summary>
    private readonly DateTimePicker dtpFrom = NewPicker(DateTime.Today.AddDays(-6)), dtpTo = NewPicker(DateTime.Today);
    private readonly Label lblStats = new() { Dock = DockStyle.Top, Height = 35, Padding = new Padding(8) };
    private readonly DataGridView dgvOperators, dgvDaily, dgvActive, dgvRecent;

    public DashboardForm(IServiceProvider services)
    {
        _service = services.GetRequiredService<IPackagingService>();
        Text = "Thống kê đóng gói";
        Size = new Size(1200, 760);
        StartPosition = FormStartPosition.CenterScreen;

        var btnView = new Button { Text = "Xem" };
        btnView.Click += async (s, e) => await LoadDataAsync();
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(5) };
        top.Controls.AddRange(new Control[] { NewLabel("Từ ngày:"), dtpFrom, NewLabel("Đến ngày:"), dtpTo, btnView });

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2 };
        // Grids go into the next free cell as AddGrid adds them: operators, daily counts and
        // active sessions across the first row, recent videos in the second.
        for (int i = 0; i < 3; i++) { grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); }
        dgvOperators = AddGrid(grid, "Hiệu suất nhân viên", "Nhân viên", "Số đơn", "Hoàn thành");
        dgvDaily = AddGrid(grid, "Số video theo ngày", "Ngày", "Số video");
        dgvActive = AddGrid(grid, "Phiên đang ghi", "Nhân viên", "Bàn", "Bắt đầu");
        dgvRecent = AddGrid(grid, "Video gần đây", "Thời gian", "Mã vận đơn", "Nhân viên", "Trạng thái", "Thời lượng (s)", "Dung lượng");
        // The group box around the recent-videos grid is its Parent, and it is stretched across
        // all three columns of the second row.
        grid.SetColumnSpan(dgvRecent.Parent, 3);

        // Docking is resolved from the last control in the collection, so the date bar takes the
        // very top, the stats label sits under it and the grid fills what remains.
        Controls.AddRange(new Control[] { grid, lblStats, top });
        Load += async (s, e) => await LoadDataAsync();
    }

    private static DateTimePicker NewPicker(DateTime value) => new() { Format = DateTimePickerFormat.Short, Width = 130, Value = value };

    private static Label NewLabel(string t) => new() { Text = t, AutoSize = true, Margin = new Padding(3, 8, 3, 0) };

    /// <summary>
    /// Wraps a new grid in a titled group box and adds the box to the panel; each column name is
    /// also its header text. The grid is returned so callers can fill it and reach the box through
    /// Parent.
    /// </summary>
    private static DataGridView AddGrid(Control panel, string title, params string[] cols)
    {
        var dgv = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        foreach (var c in cols) dgv.Columns.Add(c, c);
        var box = new GroupBox { Text = title, Dock = DockStyle.Fill };
        box.Controls.Add(dgv);
        panel.Controls.Add(box);
        return dgv;
    }

    /// <summary>
    /// Rows are rebuilt from scratch on each call; the row delegate turns an item into cell values
    /// in column order.
    /// </summary>
    private static void Fill<T>(DataGridView dgv, List<T> items, Func<T, object[]> row)
    {
        dgv.Rows.Clear();
        foreach (var i in items) dgv.Rows.Add(row(i));
    }

    /// <summary>
    /// Converts bytes to megabytes with one decimal, e.g. 5,242,880 bytes gives "5.0 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1048576.0:0.0} MB";

    private async Task LoadDataAsync()
    {
        try
        {
            // Only the date parts are sent, so the service receives whole days at both ends.
            DateTime from = dtpFrom.Value.Date, to = dtpTo.Value.Date;
            var s = await _service.GetStatisticsAsync(from, to);
            lblStats.Text = $"Tổng video: {s.TotalVideos}    Hoàn thành: {s.CompletedVideos}    Lỗi: {s.ErrorVideos}    Phiên: {s.TotalSessions}    " +
                $"Đang ghi: {s.ActiveSessions}    Thời lượng: {s.TotalDurationSeconds} s    Dung lượng: {Mb(s.TotalFileSize)}";
            Fill(dgvOperators, await _service.GetOperatorPerformanceAsync(from, to), p => new object[] { p.Operator, p.PackageCount, p.CompletedCount });
            Fill(dgvDaily, await _service.GetDailyRecordCountsAsync(from, to), x => new object[] { x.Date.ToString("d"), x.Count });
            Fill(dgvActive, await _service.GetActiveSessionsAsync(), x => new object[] { x.Operator, x.StationId, x.StartTime.ToString("g") });
            // The operator is read from each video's Session, so the recent videos are expected to
            // come with their session loaded.
            Fill(dgvRecent, await _service.GetRecentPackagesAsync(), v => new object[] {
                v.CreatedDate.ToString("g"), v.TrackingNumber, v.Session!.Operator, StatusText[(int)v.Status], v.VideoDuration, Mb(v.FileSize) });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Lỗi");
        }
    }
}
