using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Tests;

public class NvrTests
{
    // The service talks to the NVR stand-in, started here on a free port (its password: admin123).
    private static async Task<bool> DownloadAsync(string password, string output, DateTime start, DateTime end)
    {
        var port = TestHost.FreePort();
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs/nvr_server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        using var server = Process.Start(new ProcessStartInfo("python3", $"{dir}/stubs/nvr_server.py {port}") { UseShellExecute = false, RedirectStandardError = true });
        try
        {
            for (var i = 0; i < 50; i++)
                try { using var c = new TcpClient("127.0.0.1", port); break; } catch { await Task.Delay(100); }
            using var host = new TestHost(new() { ["DahuaNvr:Url"] = $"http://127.0.0.1:{port}", ["DahuaNvr:Username"] = "admin", ["DahuaNvr:Password"] = password },
                s => s.AddSingleton<IDahuaNvrService, DahuaNvrService>());
            return await host.Services.GetRequiredService<IDahuaNvrService>().DownloadVideoAsync(1, start, end, output);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public async Task A_20_second_range_across_two_recording_files_gives_a_20_second_mp4()
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
        var start = new DateTime(2024, 5, 1, 10, 0, 50);
        Assert.True(await DownloadAsync("admin123", output, start, start.AddSeconds(20)));
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 {output}") { UseShellExecute = false, RedirectStandardOutput = true });
        var seconds = double.Parse(probe.StandardOutput.ReadToEnd(), System.Globalization.CultureInfo.InvariantCulture);
        File.Delete(output);
        Assert.InRange(seconds, 19.5, 20.5);
    }

    [Fact]
    public async Task A_wrong_password_fails_without_throwing()
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
        Assert.False(await DownloadAsync("wrong", output, DateTime.Now.AddSeconds(-20), DateTime.Now));
        Assert.False(File.Exists(output));
    }
}
