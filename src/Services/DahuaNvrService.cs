/*
 * Downloads an NVR recording for one channel and time range into an MP4. It logs in with a
 * two-step challenge over JSON-RPC, finds the recording files that cover the range and downloads
 * each one to a temporary folder. FFmpeg then joins the files and cuts out the requested span. The
 * session from the first login reply goes with every later RPC and, as a cookie, with each file
 * download. Failures are logged and returned as false, cancellation propagates, and removal of the
 * temporary folder is attempted in every case.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PackagingRecorderWin.Services;

/// <summary>
/// 다후아 NVR RPC2: 로그인, 녹화 파일 검색, .dav 다운로드, FFmpeg로 구간 MP4
/// </summary>
public class DahuaNvrService : IDahuaNvrService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly IConfiguration _config;
    private readonly ILogger<DahuaNvrService> _logger;
    /// <summary>
    /// UseCookies is off, so the Cookie header added to each download request is what gets sent.
    /// The 10-minute timeout applies to each request.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Request id counter, incremented for every RPC.
    /// </summary>
    private int _id;

    public DahuaNvrService(IConfiguration config, ILogger<DahuaNvrService> logger) => (_config, _logger) = (config, logger);

    public async Task<bool> DownloadVideoAsync(int channel, DateTime start, DateTime end, string outputMp4Path, CancellationToken ct = default)
    {
        var url = _config["DahuaNvr:Url"]?.TrimEnd('/');
        var user = _config["DahuaNvr:Username"];
        var temp = Path.Combine(Path.GetTempPath(), "nvr-" + Guid.NewGuid());
        JsonNode? session = null;
        async Task<JsonNode> Rpc(string method, JsonNode? prm, JsonNode? obj = null)
        {
            // Each body carries the method, params, a new id and the current session, which is
            // null before login. object is added only for calls on a file finder.
            var body = new JsonObject { ["method"] = method, ["params"] = prm, ["id"] = ++_id, ["session"] = session?.DeepClone() };
            if (obj != null) body["object"] = obj.DeepClone();
            // Login calls go to the login endpoint and all others to the general RPC endpoint. A
            // non-success HTTP status throws, and the catch below handles it.
            using var res = await _http.PostAsync(url + (method == "global.login" ? "/RPC2_Login" : "/RPC2"), new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);
            res.EnsureSuccessStatusCode();
            return JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
        }
        JsonObject Login(string password) => new() { ["userName"] = user, ["password"] = password, ["clientType"] = "Web3.0", ["loginType"] = "Direct", ["authorityType"] = "Default", ["passwordType"] = "Default" };
        try
        {
            // 챌린지(realm, random) → MD5(user:random:MD5(user:realm:password)) 대문자
            var r = await Rpc("global.login", Login(""));
            session = r["session"];
            var c = r["params"]!;
            // Second login: the hash uses the realm and random values from the first reply's
            // params, and Rpc attaches the session taken from that reply.
            r = await Rpc("global.login", Login(Md5($"{user}:{c["random"]}:{Md5($"{user}:{c["realm"]}:{_config["DahuaNvr:Password"]}")}")));
            // Any value other than a true result, including a missing one, is treated as a failed
            // login.
            if (r["result"]?.GetValue<bool>() != true)
            {
                _logger.LogError("NVR login failed: {Error}", r["error"]?.ToJsonString());
                return false;
            }

            const string f = "yyyy-MM-dd HH:mm:ss";
            var files = new List<(DateTime Start, string Path)>();
            var obj = (await Rpc("mediaFileFind.factory.create", null))["result"];
            // RPC 채널은 0부터
            var cond = new JsonObject { ["Channel"] = channel - 1, ["StartTime"] = start.ToString(f, Inv), ["EndTime"] = end.ToString(f, Inv), ["Types"] = new JsonArray("dav") };
            // If the search starts, results are fetched 100 at a time until a reply has no infos
            // array or an empty one.
            if ((await Rpc("mediaFileFind.findFile", new JsonObject { ["condition"] = cond }, obj))["result"]?.GetValue<bool>() == true)
                while ((await Rpc("mediaFileFind.findNextFile", new JsonObject { ["count"] = 100 }, obj))["params"]?["infos"] is JsonArray { Count: > 0 } infos)
                    foreach (var i in infos)
                        files.Add((DateTime.ParseExact((string)i!["StartTime"]!, f, Inv), (string)i["FilePath"]!));
            // The finder is closed and destroyed even when the search found nothing.
            await Rpc("mediaFileFind.close", null, obj);
            await Rpc("mediaFileFind.destroy", null, obj);
            // With no files, the thrown exception is logged by the catch and turned into false.
            if (files.Count == 0) throw new FileNotFoundException($"No recording on channel {channel}");

            Directory.CreateDirectory(temp);
            var list = "";
            for (var i = 0; i < files.Count; i++)
            {
                // Files are saved as 0.dav, 1.dav and so on in search order, and list.txt names
                // them in that order for FFmpeg's concat input.
                using var req = new HttpRequestMessage(HttpMethod.Get, url + "/RPC_Loadfile" + files[i].Path) { Headers = { { "Cookie", "DWebClientSessionID=" + session } } };
                // ResponseHeadersRead lets the body stream to disk instead of being buffered in
                // memory.
                using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                res.EnsureSuccessStatusCode();
                using (var fs = File.Create(Path.Combine(temp, i + ".dav")))
                    await (await res.Content.ReadAsStreamAsync()).CopyToAsync(fs, 81920, ct);
                list += $"file '{i}.dav'\n";
            }
            File.WriteAllText(Path.Combine(temp, "list.txt"), list);

            // 첫 파일 시작 기준 오프셋, 재인코딩으로 정확히 컷
            var args = FormattableString.Invariant($"-y -v error -ss {Math.Max(0, (start - files[0].Start).TotalSeconds):0.###} -f concat -i \"{temp}/list.txt\" -t {(end - start).TotalSeconds:0.###} ") +
                       $"-c:v libx264 -preset {_config["VideoEncoding:Preset"] ?? "ultrafast"} -crf {_config["VideoEncoding:CRF"] ?? "28"} -c:a aac -movflags +faststart \"{outputMp4Path}\"";
            using var p = Process.Start(new ProcessStartInfo(_config["FFmpeg:Path"] ?? "ffmpeg", args) { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true })!;
            // Stderr is read concurrently so FFmpeg cannot stall on a full pipe before it exits.
            var err = p.StandardError.ReadToEndAsync();
            // Cancellation kills FFmpeg. After the wait, ThrowIfCancellationRequested raises an
            // exception that the filtered catch lets through.
            using (ct.Register(() => { try { p.Kill(); } catch { } }))
                await Task.Run(() => p.WaitForExit());
            ct.ThrowIfCancellationRequested();
            // Exit code 0 means success; any other code logs the captured stderr and returns
            // false.
            if (p.ExitCode == 0) return true;
            _logger.LogError("NVR FFmpeg failed: {Error}", await err);
            return false;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogError(ex, "NVR download failed");
            return false;
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Upper-case hex MD5 of the UTF-8 bytes, used at both levels of the login hash.
    /// </summary>
    private static string Md5(string s) => string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("X2")));
}
