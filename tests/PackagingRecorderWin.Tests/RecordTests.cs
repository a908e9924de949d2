/*
 * Tests the barcode scanner's repeat suppression on generated QR and Code 128 images, and the
 * counter of clips finished today.
 */
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;
using ZXing;

namespace PackagingRecorderWin.Tests;

public class RecordTests
{
    /// <summary>
    /// Renders the text as a 400×200 bitmap in the given barcode format.
    /// </summary>
    private static Bitmap Code(string text, BarcodeFormat format) =>
        new BarcodeWriter { Format = format, Options = { Width = 400, Height = 200 } }.Write(text);

    [Fact]
    public void Qr_scan_reads_codes_and_ignores_the_same_code_within_the_cooldown()
    {
        // The general cooldown is 0, but the after-detection cooldown of 60000 is long enough to
        // cover the whole test.
        using var host = new TestHost(new() { ["ScanConfig:SCAN_COOLDOWN"] = "0", ["ScanConfig:SCAN_COOLDOWN_AFTER_DETECTION"] = "60000" },
            s => s.AddSingleton<QrScanService>());
        var qr = host.Services.GetRequiredService<QrScanService>();
        using var a = Code("VN100000001", BarcodeFormat.QR_CODE);
        using var b = Code("SPX-4", BarcodeFormat.CODE_128);
        Assert.Equal("VN100000001", qr.TryScan(a));
        // Scanning the same code again right away is suppressed and yields null.
        Assert.Null(qr.TryScan(a));
        // A different code is not blocked by the previous detection.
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
            // The three clips are: one created a minute before midnight and ended at midnight, one
            // ended now with a default creation date, and one never ended; the counter must return
            // 1 for these.
            db.PackageVideos.AddRange(
                new PackageVideo { SessionId = session.Id, CreatedDate = DateTime.Today.AddMinutes(-1), EndTime = DateTime.Today },
                new PackageVideo { SessionId = session.Id, EndTime = DateTime.Now },
                new PackageVideo { SessionId = session.Id });
            db.SaveChanges();
        }
        Assert.Equal(1, await host.Services.GetRequiredService<DailyOrderCounter>().GetTodayCountAsync());
    }
}
