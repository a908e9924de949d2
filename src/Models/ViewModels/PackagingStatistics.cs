namespace PackagingRecorderWin.Models.ViewModels;

/// <summary>
/// 포장 통계 (기간별)
/// </summary>
public class PackagingStatistics
{
    public int TotalVideos { get; set; }
    public int CompletedVideos { get; set; }
    public int ErrorVideos { get; set; }
    public int TotalSessions { get; set; }
    public int ActiveSessions { get; set; }
    public int TotalDurationSeconds { get; set; }
    public long TotalFileSize { get; set; }
}

/// <summary>
/// 작업자별 성과 (포장건수 + 포장완료건수)
/// </summary>
public class OperatorPerformance
{
    public string Operator { get; set; } = string.Empty;
    public int PackageCount { get; set; }
    public int CompletedCount { get; set; }
}
