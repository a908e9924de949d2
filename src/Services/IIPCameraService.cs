using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Services;

/// <summary>
/// 포장대 IP 카메라: 스테이션 IPAddress + IPCamera URL 템플릿 → FFmpeg 입력, 캡처/녹화는 CameraService
/// </summary>
public interface IIPCameraService
{
    CameraService Camera { get; }
    bool HasCloseUp { get; }
    (string wide, string? close) GetInputs(PackagingStation station);
}
