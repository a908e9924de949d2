using PackagingRecorderWin.Models;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Models.ViewModels;

namespace PackagingRecorderWin.Services;

/// <summary>
/// 포장 관련 서비스 인터페이스
/// </summary>
public interface IPackagingService
{
    /// <summary>
    /// 작업자별 성과 조회 (포장건수 + 포장완료건수)
    /// </summary>
    Task<List<OperatorPerformance>> GetOperatorPerformanceAsync(DateTime? fromDate, DateTime? toDate, int top = 10);

    /// <summary>
    /// 활성 세션 목록 조회
    /// </summary>
    Task<List<PackagingSession>> GetActiveSessionsAsync();

    /// <summary>
    /// 최근 포장 영상 조회
    /// </summary>
    Task<List<PackageVideo>> GetRecentPackagesAsync(int count = 50);

    /// <summary>
    /// 포장 통계 조회
    /// </summary>
    Task<PackagingStatistics> GetStatisticsAsync(DateTime? fromDate, DateTime? toDate);

    /// <summary>
    /// 일자별 촬영 건수 조회
    /// </summary>
    Task<List<DailyRecordCount>> GetDailyRecordCountsAsync(DateTime fromDate, DateTime toDate);
}

/// <summary>
/// 일자별 촬영 건수
/// </summary>
public class DailyRecordCount
{
    /// <summary>
    /// One entry per calendar day of the queried range; compare or group by date only.
    /// </summary>
    public DateTime Date { get; set; }
    /// <summary>
    /// Number of clips recorded on that day; zero when nothing was recorded.
    /// </summary>
    public int Count { get; set; }
}
