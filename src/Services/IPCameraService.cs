using Microsoft.Extensions.Configuration;
using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Services;

/// <summary>
/// IPCamera:UrlTemplate / CloseUpUrlTemplate 의 {ip} 를 스테이션 IP로 치환 (예: -rtsp_transport tcp -i rtsp://{ip}:554/...)
/// </summary>
public class IPCameraService(CameraService camera, IConfiguration config) : IIPCameraService
{
    public CameraService Camera => camera;

    public bool HasCloseUp => !string.IsNullOrWhiteSpace(config["IPCamera:CloseUpUrlTemplate"]);

    public (string wide, string? close) GetInputs(PackagingStation station) =>
        (Input("UrlTemplate", station), HasCloseUp ? Input("CloseUpUrlTemplate", station) : null);

    private string Input(string key, PackagingStation station) =>
        string.IsNullOrWhiteSpace(station.IPAddress) ? "" : (config["IPCamera:" + key] ?? "").Replace("{ip}", station.IPAddress);
}
