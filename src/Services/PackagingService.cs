using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Data;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Models.ViewModels;

namespace PackagingRecorderWin.Services;

// Dashboard queries: filtered in SQL, aggregated in memory (EF Core 3.1 on SQLite)
public class PackagingService : IPackagingService
{
    private readonly IServiceProvider _services;

    public PackagingService(IServiceProvider services) => _services = services;

    private async Task<T> WithDb<T>(Func<AppDbContext, Task<T>> query)
    {
        using var scope = _services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    // [from's day, day after to): toDate covers its whole day
    private static (DateTime, DateTime) Bounds(DateTime? from, DateTime? to) => (from?.Date ?? DateTime.MinValue, to?.Date.AddDays(1) ?? DateTime.MaxValue);

    private static Task<List<PackageVideo>> Videos(AppDbContext db, DateTime? from, DateTime? to)
    {
        var (f, t) = Bounds(from, to);
        return db.PackageVideos.Include(v => v.Session).Where(v => v.CreatedDate >= f && v.CreatedDate < t).ToListAsync();
    }

    public Task<List<OperatorPerformance>> GetOperatorPerformanceAsync(DateTime? fromDate, DateTime? toDate, int top = 10) => WithDb(async db =>
        (await Videos(db, fromDate, toDate))
            .GroupBy(v => v.Session!.Operator)
            .Select(g => new OperatorPerformance { Operator = g.Key, PackageCount = g.Count(), CompletedCount = g.Count(v => v.Status == PackagingStatus.Completed) })
            .OrderByDescending(p => p.PackageCount).Take(top).ToList());

    public Task<List<PackagingSession>> GetActiveSessionsAsync() => WithDb(db =>
        db.PackagingSessions.Where(s => s.Status == PackagingStatus.Recording).OrderByDescending(s => s.StartTime).ToListAsync());

    public Task<List<PackageVideo>> GetRecentPackagesAsync(int count = 50) => WithDb(db =>
        db.PackageVideos.Include(v => v.Session).OrderByDescending(v => v.CreatedDate).Take(count).ToListAsync());

    public Task<PackagingStatistics> GetStatisticsAsync(DateTime? fromDate, DateTime? toDate) => WithDb(async db =>
    {
        var videos = await Videos(db, fromDate, toDate);
        var (f, t) = Bounds(fromDate, toDate);
        return new PackagingStatistics
        {
            TotalVideos = videos.Count,
            CompletedVideos = videos.Count(v => v.Status == PackagingStatus.Completed),
            ErrorVideos = videos.Count(v => v.Status == PackagingStatus.Error),
            TotalSessions = await db.PackagingSessions.CountAsync(s => s.StartTime >= f && s.StartTime < t),
            // now, as the active list
            ActiveSessions = await db.PackagingSessions.CountAsync(s => s.Status == PackagingStatus.Recording),
            TotalDurationSeconds = videos.Sum(v => v.VideoDuration),
            TotalFileSize = videos.Sum(v => v.FileSize)
        };
    });

    public Task<List<DailyRecordCount>> GetDailyRecordCountsAsync(DateTime fromDate, DateTime toDate) => WithDb(async db =>
    {
        var videos = await Videos(db, fromDate, toDate);
        return Enumerable.Range(0, Math.Max(0, (toDate.Date - fromDate.Date).Days + 1)).Select(i => fromDate.Date.AddDays(i))
            .Select(d => new DailyRecordCount { Date = d, Count = videos.Count(v => v.CreatedDate.Date == d) }).ToList();
    });
}
