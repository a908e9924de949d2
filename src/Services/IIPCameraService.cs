using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Services;

public interface IIPCameraService
{
    CameraService Camera { get; }
    bool HasCloseUp { get; }
    (string wide, string? close) GetInputs(PackagingStation station);
}
