/*
 * Starts station recording against a generated test-pattern source, sends each active station one
 * code, stops, and checks the saved rows. One clip must exist per active station, under that
 * station's session, with its file on disk. The inactive station gets nothing, and codes that
 * arrive while stopping add no rows.
 */
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;

namespace PackagingRecorderWin.Tests;

public class BatchTests
{
    [Fact]
    public async Task Each_active_station_records_its_own_clip_from_its_ip_camera()
    {
        // The template turns each station IP into a test-pattern input whose stream title carries
        // the IP, so an input string shows which station it was built for.
        using var host = new TestHost(new() { ["IPCamera:UrlTemplate"] = "-f lavfi -i testsrc=size=320x240:rate=25 -metadata:s:v title={ip}" },
            s => s.AddSingleton<IStorageService, StorageService>().AddSingleton<IVideoService, VideoService>().AddSingleton(new HttpClient())
                .AddSingleton<IVideoUploadService, VideoUploadService>().AddTransient<CameraService>().AddTransient<IIPCameraService, IPCameraService>().AddScoped<BatchCameraService>());
        using (var db = host.NewDb())
        {
            db.PackagingStations.AddRange(new PackagingStation { StationName = "A", IPAddress = "127.0.0.2" }, new PackagingStation { StationName = "B", IPAddress = "127.0.0.3" },
                new PackagingStation { StationName = "C", IPAddress = "127.0.0.4", IsActive = false });
            db.SaveChanges();
        }
        using var scope = host.Services.CreateScope();
        var batch = scope.ServiceProvider.GetRequiredService<BatchCameraService>();
        await batch.StartAsync("Lan");
        // The second loaded station is expected to be the one at 127.0.0.3.
        Assert.EndsWith("title=127.0.0.3", batch.Stations[1].Camera.GetInputs(batch.Stations[1].Info).wide);
        foreach (var st in batch.Stations) await batch.OnCodeAsync(st, "VN" + st.Info.StationName);
        // Gives each clip time to record before stopping.
        await Task.Delay(1500);
        var stations = batch.Stations.ToList();
        // StopAsync is started but not awaited yet, so the late codes below arrive while the stop
        // is still in progress.
        var stop = batch.StopAsync();
        // codes seen after the stop start no clip
        foreach (var st in stations) await batch.OnCodeAsync(st, "LATE");
        await stop;

        using var check = host.NewDb();
        // Each saved clip is mapped to its tracking number, its session's station ID and whether
        // its composite file exists; IDs 1 and 2 are the first two stations inserted into the
        // fresh database.
        var rows = check.PackageVideos.ToList().Select(v => (v.TrackingNumber, check.PackagingSessions.Find(v.SessionId).StationId, File.Exists(v.CompositeVideoPath)));
        Assert.Equal(new[] { ("VNA", 1, true), ("VNB", 2, true) }, rows.OrderBy(r => r.TrackingNumber));
    }
}
