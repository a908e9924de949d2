/*
 * Downloads an NVR recording for one channel over a chosen time range into an MP4 file. Local
 * helpers add label and control pairs to a two-column grid. The download button checks the range,
 * resolves the NVR service from the provider and shows the outcome in a status label.
 */
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Forms;

public class VideoDownloadForm : Form
{
    public VideoDownloadForm(IServiceProvider services)
    {
        Text = "Tải video NVR";
        Size = new Size(520, 260);
        StartPosition = FormStartPosition.CenterParent;
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
        Controls.Add(grid);
        // Adds the label, then the control, filling the two columns left to right. The control is
        // returned with its own type so callers keep access to its members.
        T Row<T>(string label, T c) where T : Control
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(c);
            return c;
        }
        // Each picker starts at the current time plus the given minutes, so the default range is
        // the last minute.
        DateTimePicker Picker(string label, int minutes) => Row(label, new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy HH:mm:ss", Value = DateTime.Now.AddMinutes(minutes) });
        // Drops sub-second ticks so the compared and sent times match what the picker shows. For
        // example, 10:15:30.750 becomes 10:15:30.
        DateTime Value(DateTimePicker p) => p.Value.AddTicks(-(p.Value.Ticks % TimeSpan.TicksPerSecond));

        var channel = Row("Kênh", new NumericUpDown { Minimum = 1, Maximum = 128 });
        var from = Picker("Từ", -1);
        var to = Picker("Đến", 0);
        // The default file name uses the time the form opened, so it stays the same until the user
        // changes it.
        var output = Row("File lưu", new TextBox { Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"NVR_{DateTime.Now:yyyyMMdd_HHmmss}.mp4"), Width = 380 });
        var browse = Row("", new Button { Text = "Chọn...", AutoSize = true });
        var download = Row("", new Button { Text = "⬇ Tải" });
        var status = Row("", new Label { AutoSize = true });

        browse.Click += (s, e) =>
        {
            using var d = new SaveFileDialog { Filter = "MP4|*.mp4", FileName = output.Text };
            if (d.ShowDialog(this) == DialogResult.OK) output.Text = d.FileName;
        };
        download.Click += async (s, e) =>
        {
            download.Enabled = false;
            status.Text = "⏳ Đang tải...";
            // If the end is not after the start, a warning is shown and the service is not called.
            // Otherwise the button stays disabled until the download returns true or false.
            status.Text = Value(to) <= Value(from) ? "⚠ Giờ kết thúc phải sau giờ bắt đầu"
                : await services.GetRequiredService<IDahuaNvrService>().DownloadVideoAsync((int)channel.Value, Value(from), Value(to), output.Text)
                ? "✅ Đã lưu: " + output.Text : "❌ Tải thất bại: kiểm tra NVR, tài khoản (xem log)";
            download.Enabled = true;
        };
    }
}
