namespace PackagingRecorderWin.Services;

/// <summary>
/// 알림 이벤트 서비스 (MainForm이 구독)
/// </summary>
public class NotificationService : INotificationService
{
    public event EventHandler<LowDiskSpaceEventArgs>? LowDiskSpace;

    public void RaiseLowDiskSpace(long freeSpaceGB, long thresholdGB)
    {
        LowDiskSpace?.Invoke(this, new LowDiskSpaceEventArgs { FreeSpaceGB = freeSpaceGB, ThresholdGB = thresholdGB });
    }
}
