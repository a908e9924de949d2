using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Tests;

public class LicenseTests
{
    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    private static TestHost Host(int port, out LicenseService svc)
    {
        var host = new TestHost(new() { ["License:ServerUrl"] = $"http://127.0.0.1:{port}" },
            s => { s.AddSingleton(new HttpClient()); s.AddSingleton<ILicenseService, LicenseService>(); });
        svc = (LicenseService)host.Services.GetRequiredService<ILicenseService>();
        svc.LicenseFilePath = Path.Combine(host.Folder, "license.json");
        return host;
    }

    private static void Store(LicenseService svc, int days) => File.WriteAllText(svc.LicenseFilePath,
        JsonSerializer.Serialize(new LicenseInfo { MachineCode = svc.GenerateMachineCode(), ExpiryDate = DateTime.Today.AddDays(days) }));

    [Fact]
    public async Task Server_refusals_give_invalid_check_and_failed_activation()
    {
        int port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var data = Encoding.UTF8.GetBytes("{\"valid\":false,\"message\":\"Từ chối\"}");
        _ = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                var ctx = await listener.GetContextAsync();
                ctx.Response.StatusCode = 403;
                ctx.Response.Close(data, false);
            }
        });
        using var host = Host(port, out var svc);
        var code = svc.GenerateMachineCode();
        Assert.Equal(code, svc.GenerateMachineCode());
        Store(svc, 30);

        var r = await svc.CheckLicenseAsync(code);
        Assert.False(r.IsValid || r.IsOffline || File.Exists(svc.LicenseFilePath));
        Assert.Equal("Từ chối", r.Message);
        var act = await svc.ActivateLicenseAsync("K", code);
        Assert.False(act.IsSuccess);
        Assert.Equal("Từ chối", act.Message);
    }

    [Fact]
    public async Task Offline_the_stored_licence_decides_until_it_expires()
    {
        using var host = Host(FreePort(), out var svc);
        var code = svc.GenerateMachineCode();
        var r = await svc.CheckLicenseAsync(code);
        Assert.False(r.IsValid);
        Assert.Contains("Không thể kết nối", r.Message);
        Assert.False((await svc.ActivateLicenseAsync("K", code)).IsSuccess);

        Store(svc, 10);
        r = await svc.CheckLicenseAsync(code);
        Assert.True(r.IsValid && r.IsOffline);
        Assert.Equal(10, r.DaysRemaining);

        Store(svc, -1);
        Assert.False((await svc.CheckLicenseAsync(code)).IsValid);
    }
}
