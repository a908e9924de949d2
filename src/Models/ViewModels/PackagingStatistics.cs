/*
 * Plain result shapes for packaging reports: overall video and session counts with total duration
 * in seconds and total size, plus per-operator package and completed counts.
 */
namespace PackagingRecorderWin.Models.ViewModels;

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

public class OperatorPerformance
{
    public string Operator { get; set; } = string.Empty;
    public int PackageCount { get; set; }
    public int CompletedCount { get; set; }
}
