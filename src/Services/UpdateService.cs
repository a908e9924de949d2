using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PackagingRecorderWin.Services;

public class UpdateService : IUpdateService
{
    private readonly HttpClient _http;
    private readonly ILogger<UpdateService> _logger;
    private readonly string _serverUrl;

    public UpdateService(HttpClient http, IConfiguration config, ILogger<UpdateService> logger)
    {
        _http = http;
        _logger = logger;
        _serverUrl = config["Update:ServerUrl"]?.TrimEnd('/');
    }

    public string GetCurrentVersion() => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var current = GetCurrentVersion();
        try
        {
            using var resp = await _http.GetAsync($"{_serverUrl}/api/update/check?currentVersion={current}", ct);
            var r = JsonSerializer.Deserialize<UpdateCheckResponse>(await resp.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
            return new UpdateCheckResult { CurrentVersion = current, Success = r.Success, HasUpdate = r.HasUpdate, LatestVersion = r.LatestVersion, Mandatory = r.Mandatory,
                DownloadUrl = r.DownloadUrl, Sha256 = r.Sha256, FileSize = r.FileSize, ReleaseNotes = r.ReleaseNotes, Message = r.Message ?? "" };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[UPDATE]");
            return new UpdateCheckResult { CurrentVersion = current, Message = $"Không kiểm tra được cập nhật: {ex.Message}" };
        }
    }

    public async Task<string> DownloadUpdateAsync(UpdateCheckResult info, IProgress<int> progress, CancellationToken ct = default)
    {
        var path = Path.GetTempFileName();
        try
        {
            using (var resp = await _http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            using (var src = await resp.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
            using (var dst = File.Create(path))
            {
                var total = resp.Content.Headers.ContentLength ?? info.FileSize;
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n, ct);
                    if (total > 0) progress.Report((int)Math.Min(100, dst.Length * 100 / total));
                }
            }
            using var sha = SHA256.Create();
            using (var fs = File.OpenRead(path))
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", ""), info.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Mã SHA-256 của gói cập nhật không khớp, đã hủy.");
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    public void ApplyUpdateAndRestart(string zipFilePath, UpdateCheckResult info)
    {
        var appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        // Updater chạy từ bản sao tạm để chính Updater.exe trong gói cũng được ghi đè
        var updater = Path.Combine(Path.GetTempPath(), "PackagingRecorderUpdater.exe");
        File.Copy(Path.Combine(appDir, "Updater.exe"), updater, true);
        var args = $"{Process.GetCurrentProcess().Id} \"{zipFilePath}\" \"{appDir}\" \"{Assembly.GetEntryAssembly().Location}\"";
        var mono = Type.GetType("Mono.Runtime") != null;
        Process.Start(new ProcessStartInfo(mono ? "mono" : updater, mono ? $"\"{updater}\" {args}" : args) { UseShellExecute = false });
        _logger.LogInformation("[UPDATE] Cài bản {Version}", info.LatestVersion);
        Application.Exit();
        Environment.Exit(0);
    }
}
