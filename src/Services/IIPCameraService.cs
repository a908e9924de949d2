namespace PackagingRecorderWin.Services;

public interface IIPCameraService
{
}
