/*
 * Runs the licence service against a local HTTP server or an unused port. A refusal from the
 * server makes the check invalid, deletes the stored licence file, and fails activation with the
 * server's message. With no server reachable, activation fails and the stored file alone decides
 * validity until its expiry date.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Tests;

public class LicenseTests
{
    /// <summary>
    /// Points LicenseFilePath into the host's temp folder so each test has its own licence file.
    /// </summary>
    private static TestHost Host(string url, out LicenseService svc)
    {
        var host = new TestHost(new() { ["License:ServerUrl"] = url },
            s => { s.AddSingleton(new HttpClient()); s.AddSingleton<ILicenseService, LicenseService>(); });
        svc = (LicenseService)host.Services.GetRequiredService<ILicenseService>();
        svc.LicenseFilePath = Path.Combine(host.Folder, "license.json");
        return host;
    }

    /// <summary>
    /// Writes a licence for this machine's code expiring `days` from today; a negative value gives
    /// one that has already expired.
    /// </summary>
    private static void Store(LicenseService svc, int days) => File.WriteAllText(svc.LicenseFilePath,
        JsonSerializer.Serialize(new LicenseInfo { MachineCode = svc.GenerateMachineCode(), ExpiryDate = DateTime.Today.AddDays(days) }));

    [Fact]
    public async Task Server_refusals_give_invalid_check_and_failed_activation()
    {
        var data = Encoding.UTF8.GetBytes("{\"valid\":false,\"message\":\"Từ chối\"}");
        using var host = Host(TestHost.Serve(_ => (403, data)), out var svc);
        var code = svc.GenerateMachineCode();
        // The machine code must come out the same on every call.
        Assert.Equal(code, svc.GenerateMachineCode());
        Store(svc, 30);

        var r = await svc.CheckLicenseAsync(code);
        // Even a stored licence still valid for 30 days is removed after a refusal, and the result
        // is neither valid nor offline.
        Assert.False(r.IsValid || r.IsOffline || File.Exists(svc.LicenseFilePath));
        Assert.Equal("Từ chối", r.Message);
        var act = await svc.ActivateLicenseAsync("K", code);
        Assert.False(act.IsSuccess);
        Assert.Equal("Từ chối", act.Message);
    }

    [Fact]
    public async Task Offline_the_stored_licence_decides_until_it_expires()
    {
        // FreePort's listener is already stopped, so nothing answers on this URL.
        using var host = Host($"http://127.0.0.1:{TestHost.FreePort()}", out var svc);
        var code = svc.GenerateMachineCode();
        var r = await svc.CheckLicenseAsync(code);
        Assert.False(r.IsValid);
        Assert.Contains("Không thể kết nối", r.Message);
        Assert.False((await svc.ActivateLicenseAsync("K", code)).IsSuccess);

        Store(svc, 10);
        r = await svc.CheckLicenseAsync(code);
        Assert.True(r.IsValid && r.IsOffline);
        // A licence expiring 10 days from today reports exactly 10 days left.
        Assert.Equal(10, r.DaysRemaining);

        // Expired yesterday, so the offline check fails.
        Store(svc, -1);
        Assert.False((await svc.CheckLicenseAsync(code)).IsValid);
    }
}
