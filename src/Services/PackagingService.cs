using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Models.ViewModels;

namespace PackagingRecorderWin.Services;

// TODO: filled by its own issue
public class PackagingService : IPackagingService
{
    public Task<List<OperatorPerformance>> GetOperatorPerformanceAsync(DateTime? fromDate, DateTime? toDate, int top = 10) => throw new NotImplementedException();
    public Task<List<PackagingSession>> GetActiveSessionsAsync() => throw new NotImplementedException();
    public Task<List<PackageVideo>> GetRecentPackagesAsync(int count = 50) => throw new NotImplementedException();
    public Task<PackagingStatistics> GetStatisticsAsync(DateTime? fromDate, DateTime? toDate) => throw new NotImplementedException();
    public Task<List<DailyRecordCount>> GetDailyRecordCountsAsync(DateTime fromDate, DateTime toDate) => throw new NotImplementedException();
}
