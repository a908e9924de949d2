using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;
using ZXing;

namespace PackagingRecorderWin.Tests;

public class RecordTests
{
    private static Bitmap Code(string text, BarcodeFormat format) =>
        new BarcodeWriter { Format = format, Options = { Width = 400, Height = 200 } }.Write(text);

    [Fact]
    public void Qr_scan_reads_codes_and_ignores_the_same_code_within_the_cooldown()
    {
        using var host = new TestHost(new() { ["ScanConfig:SCAN_COOLDOWN"] = "0", ["ScanConfig:SCAN_COOLDOWN_AFTER_DETECTION"] = "60000" },
            s => s.AddSingleton<QrScanService>());
        var qr = host.Services.GetRequiredService<QrScanService>();
        using var a = Code("VN100000001", BarcodeFormat.QR_CODE);
        using var b = Code("SPX-4", BarcodeFormat.CODE_128);
        Assert.Equal("VN100000001", qr.TryScan(a));
        Assert.Null(qr.TryScan(a));
        Assert.Equal("SPX-4", qr.TryScan(b));
    }

    [Fact]
    public async Task Daily_counter_counts_only_todays_finished_clips()
    {
        using var host = new TestHost(null, s => s.AddSingleton<DailyOrderCounter>());
        using (var db = host.NewDb())
        {
            var session = new PackagingSession();
            db.PackagingSessions.Add(session);
            db.PackageVideos.AddRange(
                new PackageVideo { SessionId = session.Id, CreatedDate = DateTime.Today.AddMinutes(-1), EndTime = DateTime.Today },
                new PackageVideo { SessionId = session.Id, EndTime = DateTime.Now },
                new PackageVideo { SessionId = session.Id });
            db.SaveChanges();
        }
        Assert.Equal(1, await host.Services.GetRequiredService<DailyOrderCounter>().GetTodayCountAsync());
    }

    [Fact]
    public async Task Camera_records_every_frame_of_ffmpeg_inputs_to_avi()
    {
        using var host = new TestHost(null, s => s.AddTransient<CameraService>());
        var cam = host.Services.GetRequiredService<CameraService>();
        int frames = 0;
        cam.FrameReceived += (c, bmp) => { Interlocked.Increment(ref frames); bmp.Dispose(); };
        string wide = Path.Combine(host.Folder, "w.avi"), close = Path.Combine(host.Folder, "c.avi");
        cam.StartRecording(wide, close);
        cam.StartPreview("-f lavfi -i testsrc2=s=640x480:r=25:d=2", "-f lavfi -i testsrc=s=320x240:r=25:d=2");
        for (int last = -1, i = 0; i < 20 && (frames == 0 || last != frames); i++) { last = frames; await Task.Delay(1500); }
        await cam.StopRecordingAsync();
        cam.Stop();
        foreach (var file in new[] { wide, close })
        {
            var p = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -count_frames -show_entries stream=nb_read_frames,width -of csv=p=0 {file}") { RedirectStandardOutput = true, UseShellExecute = false });
            Assert.Equal("1280,50", p.StandardOutput.ReadToEnd().Trim());
        }
    }
}
