/*
 * Builds a settings editor around one settings object loaded at open. Each helper adds a label and
 * an editor control to the next row of a three-column table, and queues an action that copies the
 * control's value back into that object. Nothing changes while the user edits: the save button
 * runs every queued action and then saves the object, and the new values apply only after a
 * restart. A backup list and buttons below it create a backup or restore the selected one through
 * the backup service, and each button is disabled while its work runs.
 */
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Forms;

public class SettingsForm : Form
{
    private readonly IBackupRestoreService _backup;
    /// <summary>
    /// Column 0 holds labels at a fixed 270 px, column 1 stretches to fit the editor, and column 2
    /// sizes to an optional extra control such as the browse button. The column styles are added in
    /// the constructor.
    /// </summary>
    private readonly TableLayoutPanel _table = new() { Dock = DockStyle.Fill, ColumnCount = 3, AutoScroll = true, Padding = new Padding(10) };
    private readonly ListBox _lstBackups = new() { Dock = DockStyle.Fill, Height = 110 };
    /// <summary>
    /// Write-back actions queued by Num, Txt and the daily-subfolder checkbox. They run only on
    /// save, so closing the form without saving never calls Save.
    /// </summary>
    private readonly List<Action> _apply = new();
    /// <summary>
    /// Index of the next free table row. Header and Row advance it, so controls appear in the order
    /// the constructor calls these helpers.
    /// </summary>
    private int _row;

    public SettingsForm(IServiceProvider services)
    {
        var settingsService = services.GetRequiredService<IUserSettingsService>();
        _backup = services.GetRequiredService<IBackupRestoreService>();
        // s is the single object that every write-back closure captures and that Save receives.
        var s = settingsService.Load();
        Text = "Cài đặt";
        Size = new Size(680, 860);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9F);
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        Header("Lưu trữ và dọn dẹp tự động");
        Num("Dung lượng trống tối thiểu (GB)", s.Storage.CriticalFreeSpaceGB, v => s.Storage.CriticalFreeSpaceGB = (int)v);
        Num("Giữ video trong (ngày)", s.Storage.KeepLatestDays, v => s.Storage.KeepLatestDays = (int)v, 1);
        // MaxTotalSizeGB is a double, so it is edited as a decimal with two decimal places and
        // cast back to double on apply.
        Num("Tổng dung lượng video tối đa (GB)", (decimal)s.Storage.MaxTotalSizeGB, v => s.Storage.MaxTotalSizeGB = (double)v, 0, 2);
        Num("Chu kỳ dọn dẹp (giờ)", s.Storage.CleanupIntervalHours, v => s.Storage.CleanupIntervalHours = (int)v, 1);
        Header("Lưu video");
        var browse = new Button { Text = "...", Width = 40 };
        // The browse button goes in the third column of this row. Its click handler is attached
        // after Txt returns because the handler needs the returned text box.
        var basePath = Txt("Thư mục video (trống = mặc định)", s.VideoStorage.BasePath, v => s.VideoStorage.BasePath = v, browse);
        browse.Click += (o, e) =>
        {
            using var dlg = new FolderBrowserDialog { SelectedPath = basePath.Text };
            if (dlg.ShowDialog(this) == DialogResult.OK) basePath.Text = dlg.SelectedPath;
        };
        var daily = new CheckBox { Checked = s.VideoStorage.DailySubfolders, Text = "Tạo thư mục con theo ngày" };
        // The checkbox goes through Row directly, so its write-back action is queued by hand on
        // the next line.
        Row("", daily);
        _apply.Add(() => s.VideoStorage.DailySubfolders = daily.Checked);
        Num("Dung lượng tối đa mỗi video (MB)", s.VideoStorage.MaxVideoSizeMB, v => s.VideoStorage.MaxVideoSizeMB = (int)v, 1);
        Txt("Đường dẫn FFmpeg", s.FFmpeg.Path, v => s.FFmpeg.Path = v);
        Txt("Đường dẫn Ffprobe", s.Ffprobe.Path, v => s.Ffprobe.Path = v);
        Header("Quét mã vạch (ms)");
        Num("Chờ sau khi nhận mã", s.ScanConfig.SCAN_COOLDOWN_AFTER_DETECTION, v => s.ScanConfig.SCAN_COOLDOWN_AFTER_DETECTION = (int)v);
        Num("Thời gian chờ quét tối đa", s.ScanConfig.NO_SCAN_TIMEOUT, v => s.ScanConfig.NO_SCAN_TIMEOUT = (int)v);
        Num("Giãn cách giữa các lần quét", s.ScanConfig.SCAN_COOLDOWN, v => s.ScanConfig.SCAN_COOLDOWN = (int)v);
        Header("Mã hóa video");
        Num("Số khung hình/giây", s.VideoEncoding.FrameRate, v => s.VideoEncoding.FrameRate = (int)v, 1);
        // Num caps every field at 1,000,000. The CRF field then lowers its own maximum to 51.
        Num("CRF (0-51, cao = file nhỏ hơn)", s.VideoEncoding.CRF, v => s.VideoEncoding.CRF = (int)v).Maximum = 51;
        Txt("Preset (ultrafast … veryslow)", s.VideoEncoding.Preset, v => s.VideoEncoding.Preset = v);

        Header("Sao lưu / khôi phục (chọn một bản sao lưu)");
        // The backup list spans all three columns of the current row and is the last table
        // content, so _row is not advanced.
        _table.Controls.Add(_lstBackups, 0, _row);
        _table.SetColumnSpan(_lstBackups, 3);
        RefreshBackups();

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10, 5, 10, 5) };
        AddButton(buttons, "💾 Lưu cài đặt", () =>
        {
            // Copies every control value into s before saving. Without this, Save would write back
            // the values loaded at open.
            _apply.ForEach(a => a());
            settingsService.Save(s);
            Info("Đã lưu cài đặt.\nKhởi động lại ứng dụng để áp dụng.");
            return Task.CompletedTask;
        });
        AddButton(buttons, "🗄 Sao lưu ngay", async () =>
        {
            var path = await _backup.CreateBackupAsync();
            RefreshBackups();
            Info($"Đã sao lưu:\n{path}");
        });
        AddButton(buttons, "♻ Khôi phục bản đã chọn", async () =>
        {
            // Does nothing unless an item is selected and the user answers Yes. The list items are
            // the strings returned by GetBackupFiles.
            if (_lstBackups.SelectedItem is not string file || MessageBox.Show(this, $"Khôi phục dữ liệu từ\n{file}?\nDữ liệu hiện tại sẽ bị thay thế.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // A failed restore comes back as false and shows the failure text. Exceptions are
            // still caught and shown by AddButton.
            Info(await _backup.RestoreBackupAsync(file)
                ? "Đã khôi phục dữ liệu.\nVui lòng khởi động lại ứng dụng." : "Khôi phục thất bại (xem log).");
        });
        Controls.Add(_table);
        Controls.Add(buttons);
    }

    private void Info(string text) => MessageBox.Show(this, text, Text);

    /// <summary>
    /// Rebuilds the list from the backup service. It is called at open and after each new backup so
    /// the new file shows up.
    /// </summary>
    private void RefreshBackups()
    {
        _lstBackups.Items.Clear();
        _lstBackups.Items.AddRange(_backup.GetBackupFiles().ToArray());
    }

    private void AddButton(Control parent, string text, Func<Task> onClick)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 35 };
        // Disabling the button while the work runs prevents a second click from starting it again.
        // Any exception is shown as a message, and the button is re-enabled in both cases.
        button.Click += async (o, e) =>
        {
            button.Enabled = false;
            try { await onClick(); }
            catch (Exception ex) { Info("Lỗi: " + ex.Message); }
            button.Enabled = true;
        };
        parent.Controls.Add(button);
    }

    private void Header(string text)
    {
        var label = new Label { Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
        _table.Controls.Add(label, 0, _row++);
        _table.SetColumnSpan(label, 3);
    }

    private void Row(string label, Control control, Control? extra = null)
    {
        _table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, _row);
        control.Dock = DockStyle.Fill;
        _table.Controls.Add(control, 1, _row);
        if (extra != null) _table.Controls.Add(extra, 2, _row);
        _row++;
    }

    /// <summary>
    /// Adds a numeric row and returns the control so the caller can adjust it further. The initial
    /// value is clamped into [min, 1,000,000] because NumericUpDown throws on out-of-range values.
    /// For example, a stored KeepLatestDays of 0 with min 1 shows as 1 and is saved as 1.
    /// </summary>
    private NumericUpDown Num(string label, decimal value, Action<decimal> set, decimal min = 0, int decimals = 0)
    {
        var n = new NumericUpDown { Minimum = min, Maximum = 1000000, DecimalPlaces = decimals };
        n.Value = Math.Max(min, Math.Min(n.Maximum, value));
        Row(label, n);
        _apply.Add(() => set(n.Value));
        return n;
    }

    private TextBox Txt(string label, string value, Action<string> set, Control? extra = null)
    {
        var t = new TextBox { Text = value };
        Row(label, t, extra);
        // Text is trimmed when applied, so leading and trailing spaces are never saved, and an
        // all-space entry is saved as empty.
        _apply.Add(() => set(t.Text.Trim()));
        return t;
    }
}
