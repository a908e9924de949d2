/*
 * Shows a live tile for each station that BatchCameraService starts, and routes the service's
 * frame and status events onto the UI thread. StartAsync starts the service with the operator
 * name, then builds one picture-and-label tile per station and records it in _views; events for
 * stations without a tile are dropped. The form holds its own DI scope, and closing stops the
 * service before disposing that scope.
 */
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Forms;

/// <summary>
/// Ghi hình đồng thời mọi bàn đang hoạt động bằng camera IP, mỗi bàn tự quét mã
/// </summary>
public class RecordBatchForm : Form
{
    private readonly IServiceScope _scope;
    private readonly BatchCameraService _batch;
    private readonly TextBox txtOperator = new() { Width = 150 };
    private readonly Button btnStart = new() { Text = "▶ Bắt đầu tất cả", AutoSize = true }, btnStop = new() { Text = "■ Dừng tất cả", AutoSize = true, Enabled = false };
    private readonly FlowLayoutPanel panel = new() { Dock = DockStyle.Fill, AutoScroll = true };
    /// <summary>
    /// Maps each station to its tile; filled only after StartAsync succeeds and read only on the UI
    /// thread.
    /// </summary>
    private readonly Dictionary<BatchCameraService.Station, (PictureBox pic, Label status)> _views = new();

    public RecordBatchForm(IServiceProvider services)
    {
        // BatchCameraService là scoped: mỗi màn hình một scope riêng
        _scope = services.CreateScope();
        _batch = _scope.ServiceProvider.GetRequiredService<BatchCameraService>();
        Text = "Ghi hình hàng loạt";
        Size = new Size(1280, 720);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(5) };
        bar.Controls.AddRange(new Control[] { new Label { Text = "Nhân viên:", AutoSize = true }, txtOperator, btnStart, btnStop });
        Controls.Add(panel);
        Controls.Add(bar);

        btnStart.Click += async (s, e) => await StartAsync();
        btnStop.Click += async (s, e) => { btnStop.Enabled = false; await _batch.StopAsync(); btnStart.Enabled = true; };
        // Each frame replaces the previous image, which is disposed first so bitmaps don't pile
        // up; the frame is also passed to OnUI so it can be disposed if no tile takes it.
        _batch.FrameReceived += (st, frame) => OnUI(st, v => { v.pic.Image?.Dispose(); v.pic.Image = frame; }, frame);
        _batch.StatusChanged += (st, text) => OnUI(st, v => v.status.Text = $"{st.Info.StationName}: {text}");
        // The service is stopped before the scope is disposed, so it is still alive while its
        // recording ends.
        FormClosed += async (s, e) => { await _batch.StopAsync(); _scope.Dispose(); };
    }

    private async Task StartAsync()
    {
        btnStart.Enabled = false;
        try
        {
            await _batch.StartAsync(txtOperator.Text);
            // An empty station list is turned into an exception so the warning path below
            // re-enables the start button.
            if (_batch.Stations.Count == 0) throw new InvalidOperationException("Không có bàn nào đang hoạt động.");
            panel.Controls.Clear();
            foreach (var st in _batch.Stations)
            {
                var view = (new PictureBox { Size = new Size(400, 225), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black },
                    new Label { Text = $"{st.Info.StationName} ({st.Info.IPAddress})", AutoSize = true });
                var box = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true };
                // The label comes before the picture because the box flows top-down.
                box.Controls.AddRange(new Control[] { view.Item2, view.Item1 });
                panel.Controls.Add(box);
                _views[st] = view;
            }
            btnStop.Enabled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            btnStart.Enabled = true;
        }
    }

    /// <summary>
    /// Marshals an update onto the UI thread. If the station has no tile, or BeginInvoke throws
    /// InvalidOperationException because the form has no handle, the frame is disposed here instead
    /// of being left undisposed.
    /// </summary>
    private void OnUI(BatchCameraService.Station st, Action<(PictureBox pic, Label status)> update, IDisposable? frame = null)
    {
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (_views.TryGetValue(st, out var view)) update(view);
                else frame?.Dispose();
            }));
        }
        catch (InvalidOperationException) { frame?.Dispose(); }
    }
}
