/*
 * Builds a throwaway app host for each test. It has its own temp folder, in-memory configuration
 * with video storage pointed inside it, logging, a SQLite context on a file in that folder, and
 * the test's own services. The schema and upload columns are created before any test code runs. It
 * also provides free loopback ports and a minimal local HTTP server, and Dispose deletes the
 * folder.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Data;

namespace PackagingRecorderWin.Tests;

public sealed class TestHost : IDisposable
{
    /// <summary>
    /// A GUID in N format (no hyphens) makes each host's folder unique.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "prw-tests-" + Guid.NewGuid().ToString("N"));
    public IServiceProvider Services { get; }
    public IConfiguration Config { get; }

    // Backups and the licence file go under the app data folder: keep the tests' own.
    static TestHost() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "prw-tests-data"));

    public TestHost(Dictionary<string, string?>? settings = null, Action<ServiceCollection>? register = null)
    {
        Directory.CreateDirectory(Folder);
        var values = new Dictionary<string, string?> { ["VideoStorage:BasePath"] = Path.Combine(Folder, "Videos") };
        // Test settings are applied after the default, so a test can override the video base path.
        foreach (var kv in settings ?? new()) values[kv.Key] = kv.Value;
        Config = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var services = new ServiceCollection();
        services.AddSingleton(Config);
        services.AddLogging();
        services.AddDbContext<AppDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(Folder, "test.db")}"));
        // Runs after the base registrations, so a test can add services on top of configuration,
        // logging and the database.
        register?.Invoke(services);
        Services = services.BuildServiceProvider();
        // The setup scope is disposed once the schema is ready.
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        db.Database.EnsureCreated();
        db.EnsureUploadColumnsExist();
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port; the listener is stopped right away, so the caller
        // can bind the port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    /// <summary>An in-test HTTP server on a free loopback port; answer(request) gives (status, body). Returns its URL.</summary>
    public static string Serve(Func<HttpListenerRequest, (int, byte[])> answer)
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        // A background task answers requests one at a time with the status and body from answer.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await http.GetContextAsync();
                (c.Response.StatusCode, var body) = answer(c.Request);
                c.Response.Close(body, false);
            }
        });
        return url;
    }

    /// <summary>
    /// Each call creates a new scope and context, so separate calls share no tracked entities.
    /// </summary>
    public AppDbContext NewDb() => Services.CreateScope().ServiceProvider.GetRequiredService<AppDbContext>();

    public void Dispose()
    {
        // Deletion errors are ignored, such as files still held open.
        try { Directory.Delete(Folder, true); } catch { }
    }
}
