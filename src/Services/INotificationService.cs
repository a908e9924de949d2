namespace PackagingRecorderWin.Services;

/// <summary>
/// 알림 이벤트 서비스 인터페이스
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// 저장 공간부족 이벤트
    /// </summary>
    event EventHandler<LowDiskSpaceEventArgs>? LowDiskSpace;

    /// <summary>
    /// 저장 공간부족 이벤트 발생
    /// </summary>
    void RaiseLowDiskSpace(long freeSpaceGB, long thresholdGB);
}
