namespace PackagingRecorderWin.Services;

public class LowDiskSpaceEventArgs : EventArgs
{
    public long FreeSpaceGB { get; set; }
    public long ThresholdGB { get; set; }
}
