namespace PackagingRecorderWin.Services;

/// <summary>
/// 저장 공간 부족 이벤트 인자
/// </summary>
public class LowDiskSpaceEventArgs : EventArgs
{
    public long FreeSpaceGB { get; set; }
    public long ThresholdGB { get; set; }
}
