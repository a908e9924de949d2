namespace PackagingRecorderWin.Services;

public class NotificationService : INotificationService
{
    public event EventHandler<LowDiskSpaceEventArgs>? LowDiskSpace;

    public void RaiseLowDiskSpace(long freeSpaceGB, long thresholdGB)
    {
        LowDiskSpace?.Invoke(this, new LowDiskSpaceEventArgs { FreeSpaceGB = freeSpaceGB, ThresholdGB = thresholdGB });
    }
}
