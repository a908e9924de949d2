/*
 * Acts as the launcher: each button resolves a form from the DI container and shows it owned by
 * this window, and one button runs the update check. For its whole lifetime it listens to
 * INotificationService.LowDiskSpace and shows a red warning strip plus a message box when free
 * space drops. The update path checks, asks for confirmation, downloads with a small progress
 * window and then hands the package to IUpdateService to apply and restart.
 */
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Forms;

public class MainForm : Form
{
    private readonly IServiceProvider _services;
    private readonly INotificationService _notificationService;
    private readonly Label lblWarning;

    public MainForm(IServiceProvider services)
    {
        _services = services;
        _notificationService = services.GetRequiredService<INotificationService>();

        Text = "Packaging Recorder";
        Size = new Size(560, 420);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);

        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(15), AutoScroll = true };
        // Each click resolves the screen from the container again, so whether a new window appears
        // every time depends on how that form is registered.
        AddButton(panel, "🎥 Ghi hình (USB)", () => Open<RecordForm>());
        AddButton(panel, "📡 Ghi hình (IP)", () => Open<RecordIPForm>());
        AddButton(panel, "🗂 Ghi hình hàng loạt", () => Open<RecordBatchForm>());
        AddButton(panel, "📼 Ghi hình qua NVR", () => Open<RecordIPNvrForm>());
        AddButton(panel, "⬇ Tải video NVR", () => Open<VideoDownloadForm>());
        AddButton(panel, "🔍 Tìm kiếm", () => Open<SearchForm>());
        AddButton(panel, "📊 Thống kê", () => Open<DashboardForm>());
        AddButton(panel, "📦 Quản lý bàn", () => Open<StationManagerForm>());
        AddButton(panel, "⚙ Cài đặt", () => Open<SettingsForm>());
        AddButton(panel, "🔑 License", () => Open<LicenseForm>());
        AddButton(panel, "⟳ Kiểm tra cập nhật", async () => await CheckForUpdatesAsync());

        lblWarning = new Label { Dock = DockStyle.Bottom, Height = 40, ForeColor = Color.Red, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
        // The panel is added before the warning label, so the bottom-docked label claims its strip
        // first and the buttons fill the rest.
        Controls.Add(panel);
        Controls.Add(lblWarning);

        _notificationService.LowDiskSpace += OnLowDiskSpace;
        // Unsubscribes on close so the notification service stops calling into this form and stops
        // holding a reference to it.
        FormClosed += (s, e) => _notificationService.LowDiskSpace -= OnLowDiskSpace;
    }

    private static void AddButton(Control parent, string text, Action onClick)
    {
        var button = new Button { Text = text, Width = 240, Height = 45 };
        button.Click += (s, e) => onClick();
        parent.Controls.Add(button);
    }

    /// <summary>
    /// A failure while resolving or constructing the screen is shown in a message box and the
    /// launcher stays open.
    /// </summary>
    private void Open<T>() where T : Form
    {
        try
        {
            _services.GetRequiredService<T>().Show(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Không mở được màn hình:\n{ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Raised from the cleanup timer's thread, so the UI is updated through BeginInvoke.
    private void OnLowDiskSpace(object? sender, LowDiskSpaceEventArgs e)
    {
        // BeginInvoke needs a window handle, so before one exists the warning is deferred until
        // the form is first shown.
        if (!IsHandleCreated)
        {
            Shown += (s, _) => OnLowDiskSpace(sender, e);
            return;
        }
        // Queues the label update and message box onto the UI thread without blocking the thread
        // that raised the event.
        BeginInvoke(new Action(() =>
        {
            lblWarning.Text = $"⚠ Dung lượng trống thấp: còn {e.FreeSpaceGB} GB (ngưỡng {e.ThresholdGB} GB)";
            lblWarning.Visible = true;
            MessageBox.Show(this, lblWarning.Text, "Cảnh báo dung lượng", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }));
    }

    private async Task CheckForUpdatesAsync()
    {
        var updater = _services.GetRequiredService<IUpdateService>();
        var info = await updater.CheckForUpdateAsync();
        // One message covers both cases: a failed check shows the service's message, a successful
        // check with nothing newer shows the current version.
        if (!info.Success || !info.HasUpdate)
        {
            MessageBox.Show(this, info.Success ? $"Bạn đang dùng phiên bản mới nhất ({info.CurrentVersion})." : info.Message, "Cập nhật");
            return;
        }
        if (MessageBox.Show(this, $"Có phiên bản mới {info.LatestVersion} (hiện tại {info.CurrentVersion}).\n\n{info.ReleaseNotes}\n\nTải về và cài đặt ngay?",
                "Cập nhật", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The progress window is shown non-modally and owned by this form, so it stays above the
        // main window while the download is awaited.
        using var dlg = new Form { Size = new Size(400, 90), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen };
        var bar = new ProgressBar { Dock = DockStyle.Bottom };
        dlg.Controls.Add(new Label { Text = $"Đang tải bản {info.LatestVersion}...", Dock = DockStyle.Top });
        dlg.Controls.Add(bar);
        dlg.Show(this);
        try
        {
            // Progress<int> created on the UI thread posts each report back to it, so the bar is
            // set on the UI thread; reports are used as values in the bar's default 0–100 range.
            var zip = await updater.DownloadUpdateAsync(info, new Progress<int>(p => bar.Value = p));
            dlg.Close();
            // Reached only after a completed download; the progress window is closed first on both
            // the success and the failure path.
            updater.ApplyUpdateAndRestart(zip, info);
        }
        catch (Exception ex)
        {
            dlg.Close();
            MessageBox.Show(this, $"Không cập nhật được:\n{ex.Message}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
