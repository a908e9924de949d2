/*
 * Tests the video upload service against a configured API. Each case saves a PackageVideo in a
 * fresh test database and runs either one upload or a retry pass. It then rereads the row from a
 * new context to check the stored status and error text.
 */
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Tests;

public class UploadTests
{
    /// <summary>
    /// Returns the upload result, the stored status and the stored error. When old is above zero
    /// only the retry pass runs, and the short-circuit skips UploadVideoAsync, so the first item is
    /// then false.
    /// </summary>
    private static async Task<(bool, VideoUploadStatus, string?)> Upload(string url = "http://127.0.0.1:9", bool enabled = true, bool files = true, int old = 0)
    {
        using var host = new TestHost(new() { ["VideoUpload:Enabled"] = $"{enabled}", ["VideoUpload:ApiUrl"] = url, ["VideoUpload:ApiKey"] = "k" },
            s => s.AddSingleton(new HttpClient()).AddSingleton<IVideoUploadService, VideoUploadService>());
        var v = new PackageVideo { Session = new(), WideAngleVideoPath = host.Folder + "/w.mp4", CloseUpVideoPath = host.Folder + "/c.mp4" };
        if (files) { File.WriteAllText(v.WideAngleVideoPath, "w"); File.WriteAllText(v.CloseUpVideoPath, "c"); }
        using (var db = host.NewDb())
        {
            db.PackageVideos.Add(v);
            // Filler rows share the session, have no file paths and the default CreatedDate, so
            // they are the oldest pending entries.
            for (var i = 0; i < old; i++) db.PackageVideos.Add(new PackageVideo { Session = v.Session, CreatedDate = default });
            await db.SaveChangesAsync();
        }
        var svc = host.Services.GetRequiredService<IVideoUploadService>();
        if (old > 0) await svc.RetryPendingUploadsAsync();
        var ok = old == 0 && await svc.UploadVideoAsync(v.Id);
        v = host.NewDb().PackageVideos.Find(v.Id);
        return (ok, v.UploadStatus, v.UploadError);
    }

    [Fact]
    public async Task Upload_status_follows_server_answer()
    {
        // The server answers 401 unless X-Api-Key is "k", so the expected HTTP 500 text also
        // proves the configured key was sent.
        var url = TestHost.Serve(r => (r.Headers["X-Api-Key"] == "k" ? 500 : 401, System.Text.Encoding.UTF8.GetBytes("boom")));
        Assert.Equal((false, VideoUploadStatus.Failed, "HTTP 500: boom"), await Upload(url));
    }

    [Fact]
    public async Task Missing_files_fail_without_holding_back_newer_retries_disabled_skips()
    {
        Assert.Equal((false, VideoUploadStatus.Failed, "Thiếu file wide/close trên đĩa local"), await Upload(files: false));
        // Even with 50 older rows that have no files, the newest video still ends Uploaded in a
        // single retry pass.
        Assert.Equal((false, VideoUploadStatus.Uploaded, (string?)null), await Upload(TestHost.Serve(r => (200, new byte[0])), old: 50));
        Assert.Equal((false, VideoUploadStatus.NotUploaded, (string?)null), await Upload(enabled: false));
    }
}
