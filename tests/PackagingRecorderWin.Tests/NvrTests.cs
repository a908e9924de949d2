/*
 * Starts a Python NVR stub on a free port and builds a host wired to it and to a local upload
 * endpoint that always answers 200. Three paths are tested. A 20-second range that spans two
 * recording files downloads as a 20-second MP4. A wrong password returns false and leaves no
 * output file. The NVR form stops a parcel and saves its end time, thumbnail and upload status.
 * WithNvr owns the stub process and kills it in a finally block, however the work ends.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Forms;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Tests;

public class NvrTests
{
    /// <summary>
    /// Generic so the download tests can return their bool and the form test can return through the
    /// same wrapper.
    /// </summary>
    private static async Task<T> WithNvr<T>(string password, Func<TestHost, Task<T>> work)
    {
        var port = TestHost.FreePort();
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs/nvr_server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        using var server = Process.Start(new ProcessStartInfo("python3", $"{dir}/stubs/nvr_server.py {port}") { UseShellExecute = false, RedirectStandardError = true });
        try
        {
            // Polls up to 50 times, 100 ms apart (about five seconds), until the stub accepts a
            // TCP connection.
            for (var i = 0; i < 50; i++)
                try { using var c = new TcpClient("127.0.0.1", port); break; } catch { await Task.Delay(100); }
            // The upload endpoint returns 200 with an empty body, so uploads triggered during the
            // work succeed.
            using var host = new TestHost(new()
            {
                ["DahuaNvr:Url"] = $"http://127.0.0.1:{port}", ["DahuaNvr:Username"] = "admin", ["DahuaNvr:Password"] = password,
                ["VideoUpload:Enabled"] = "true", ["VideoUpload:ApiUrl"] = TestHost.Serve(_ => (200, new byte[0])), ["VideoUpload:ApiKey"] = "k"
            }, s => s.AddSingleton<IDahuaNvrService, DahuaNvrService>().AddSingleton<IStorageService, StorageService>().AddSingleton<IVideoService, VideoService>()
                .AddSingleton(new HttpClient()).AddSingleton<IVideoUploadService, VideoUploadService>());
            return await work(host);
        }
        finally { server.Kill(); }
    }

    private static Task<bool> DownloadAsync(string password, string output, DateTime start, DateTime end) =>
        WithNvr(password, host => host.Services.GetRequiredService<IDahuaNvrService>().DownloadVideoAsync(1, start, end, output));

    [Fact]
    public async Task A_20_second_range_across_two_recording_files_gives_a_20_second_mp4()
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
        // The range runs from 10:00:50 to 10:01:10.
        var start = new DateTime(2024, 5, 1, 10, 0, 50);
        Assert.True(await DownloadAsync("admin123", output, start, start.AddSeconds(20)));
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 {output}") { UseShellExecute = false, RedirectStandardOutput = true });
        // Invariant culture so the decimal point parses the same in any locale.
        var seconds = double.Parse(probe.StandardOutput.ReadToEnd(), System.Globalization.CultureInfo.InvariantCulture);
        File.Delete(output);
        // Allows half a second either way around the 20 requested seconds.
        Assert.InRange(seconds, 19.5, 20.5);
    }

    [Fact]
    public async Task A_wrong_password_fails_without_throwing()
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
        // The wrong password must fail before any output file is created.
        Assert.False(await DownloadAsync("wrong", output, DateTime.Now.AddSeconds(-20), DateTime.Now));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public Task A_parcel_stopped_on_the_nvr_screen_is_saved_with_its_end_thumbnail_and_upload() => WithNvr("admin123", async host =>
    {
        var video = host.Services.GetRequiredService<IVideoService>();
        var session = new PackagingSession();
        using (var db = host.NewDb()) { db.Add(session); await db.SaveChangesAsync(); }
        var clip = await video.StartVideoAsync(session.Id, "NVR08-A");
        // Constructing the form would otherwise install a WinForms synchronization context, and
        // awaits would then resume through it.
        WindowsFormsSynchronizationContext.AutoInstall = false; // no message loop here
        using var form = new RecordIPNvrForm(host.Services);
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        // Fills the private _current tuple as if this clip's parcel had started three seconds ago.
        typeof(RecordIPNvrForm).GetField("_current", Private).SetValue(form, (clip.Id, clip.TrackingNumber, DateTime.Now.AddSeconds(-3), 1));
        var stopped = DateTime.Now;
        // StopParcel is private; it is invoked by reflection and its Task is awaited.
        await (Task)typeof(RecordIPNvrForm).GetMethod("StopParcel", Private).Invoke(form, null);

        var saved = await video.GetVideoByVideoIdAsync(clip.Id);
        // The end time must be stamped at stop, within half a second.
        Assert.InRange(saved.EndTime.Value, stopped, stopped.AddSeconds(0.5));
        Assert.True(File.Exists(saved.ThumbnailPath));
        Assert.Equal(VideoUploadStatus.Uploaded, saved.UploadStatus);
        // The value only satisfies WithNvr's result type.
        return true;
    });
}
