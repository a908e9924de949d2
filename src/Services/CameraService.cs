namespace PackagingRecorderWin.Services;

// TODO: filled by its own issue
public class CameraService
{
}
