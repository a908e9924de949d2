/*
 * Tests the update service against a local server. The check sends the current version in its
 * query, reads the offer fields and turns a 500 into a failed result that names the status. A
 * download is kept only when its SHA-256 matches the expected digest; otherwise it throws.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Tests;

public class UpdateTests
{
    /// <summary>
    /// Disposing the host only deletes its folder, so the returned service keeps working after the
    /// using block ends.
    /// </summary>
    static IUpdateService Start(Func<HttpListenerRequest, (int, byte[])> answer, out string url)
    {
        url = TestHost.Serve(answer);
        using var host = new TestHost(new() { ["Update:ServerUrl"] = url }, s => s.AddSingleton(new HttpClient()).AddSingleton<IUpdateService, UpdateService>());
        return host.Services.GetRequiredService<IUpdateService>();
    }

    [Fact]
    public async Task Check_reads_the_offer_and_reports_server_errors()
    {
        var status = 200;
        // Only the exact path with currentVersion=1.2.0 gets the offer and any other URL gets
        // "{}", so this also checks the version the service sends.
        var svc = Start(r => (status, Encoding.UTF8.GetBytes(r.RawUrl == "/api/update/check?currentVersion=1.2.0"
            ? "{\"success\":true,\"hasUpdate\":true,\"latestVersion\":\"1.3.0\",\"sha256\":\"AB\"}" : "{}")), out _);
        var info = await svc.CheckForUpdateAsync();
        Assert.Equal((true, true, "1.2.0", "1.3.0", "AB"), (info.Success, info.HasUpdate, info.CurrentVersion, info.LatestVersion, info.Sha256));
        // The server lambda captures status, so changing it changes the next response.
        status = 500;
        info = await svc.CheckForUpdateAsync();
        Assert.False(info.Success);
        Assert.Contains("500", info.Message);
    }

    [Fact]
    public async Task Download_is_kept_only_when_sha256_matches()
    {
        var zip = Encoding.UTF8.GetBytes("zip");
        var svc = Start(r => (200, zip), out var url);
        // The server returns the same bytes for any URL, so its root works as the download URL,
        // and the digest given here is accepted for them.
        var info = new UpdateCheckResult { DownloadUrl = url, Sha256 = "4a70fe9aa6436e02c2dea340fbd1e352e4ef2d8ce6ca52ad25d4b95471fc8bf2" };
        var path = await svc.DownloadUpdateAsync(info, new Progress<int>());
        Assert.Equal(zip, File.ReadAllBytes(path));
        File.Delete(path);
        // A digest that does not match the bytes must make the download throw
        // InvalidDataException.
        info.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => svc.DownloadUpdateAsync(info, new Progress<int>()));
    }
}
