/*
 * Seeds three sessions holding six clips over four days and checks statistics, per-operator
 * performance, active sessions and daily counts. The key rule is that a range ending on a date
 * covers that whole day, including a clip at 23:59:59.
 */
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Services;
using static PackagingRecorderWin.Models.Entities.PackagingStatus;

namespace PackagingRecorderWin.Tests;

public class PackagingServiceTests : IDisposable
{
    /// <summary>
    /// A fixed base day keeps every seeded date independent of the current date.
    /// </summary>
    private static readonly DateTime D = new(2026, 3, 1);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own host and database.
    /// </summary>
    private readonly TestHost _host = new(register: s => s.AddSingleton<IPackagingService, PackagingService>());

    public void Dispose() => _host.Dispose();

    // Lan: 2 clips day 1, recording; Minh: 3 on day 3 (last 23:59:59), 1 on day 4
    private IPackagingService Seed()
    {
        using var db = _host.NewDb();
        // Every clip lasts 10 seconds and is 100 bytes, so five clips total 50 seconds and 500
        // bytes.
        PackageVideo V(DateTime t, PackagingStatus s) => new() { CreatedDate = t, Status = s, VideoDuration = 10, FileSize = 100 };
        db.PackagingSessions.AddRange(
            new PackagingSession { Operator = "Lan", Status = Recording, StartTime = D, Videos = { V(D, Completed), V(D.AddHours(1), Recording) } },
            new PackagingSession { Operator = "Minh", StartTime = D.AddDays(2), Videos = { V(D.AddDays(2), Completed), V(D.AddDays(2), Completed), V(D.AddDays(3).AddSeconds(-1), Error) } },
            new PackagingSession { Operator = "Minh", StartTime = D.AddDays(3), Videos = { V(D.AddDays(3), Completed) } });
        db.SaveChanges();
        return _host.Services.GetRequiredService<IPackagingService>();
    }

    [Fact]
    public async Task Statistics_operators_and_active_sessions_count_through_the_last_day()
    {
        var svc = Seed();
        // The range covers day 1 and all of day 3, including the 23:59:59 clip, but not day 4.
        // That gives 2+3=5 videos, 1+2=3 completed, 1 error, 2 sessions and 1 session still
        // recording.
        var s = await svc.GetStatisticsAsync(D, D.AddDays(2));
        Assert.Equal((5, 3, 1, 2, 1, 50, 500L), (s.TotalVideos, s.CompletedVideos, s.ErrorVideos, s.TotalSessions, s.ActiveSessions, s.TotalDurationSeconds, s.TotalFileSize));
        Assert.Equal(new[] { "Minh:3:2", "Lan:2:1" }, (await svc.GetOperatorPerformanceAsync(D, D.AddDays(2))).Select(o => $"{o.Operator}:{o.PackageCount}:{o.CompletedCount}"));
        // With no dates the day-4 clip counts too, giving that operator 4 clips against 2; with a
        // third argument of 1 only that operator comes back.
        Assert.Equal("Minh", Assert.Single(await svc.GetOperatorPerformanceAsync(null, null, 1)).Operator);
        Assert.Equal("Lan", Assert.Single(await svc.GetActiveSessionsAsync()).Operator);
    }

    [Fact]
    public async Task Daily_counts_include_empty_days()
    {
        // A start at 05:00 still counts both clips from 00:00 and 01:00 on day 1. Day 2 appears
        // with 0 and day 3 with 3.
        var days = await Seed().GetDailyRecordCountsAsync(D.AddHours(5), D.AddDays(2));
        Assert.Equal(new[] { D, D.AddDays(1), D.AddDays(2) }, days.Select(d => d.Date));
        Assert.Equal(new[] { 2, 0, 3 }, days.Select(d => d.Count));
    }
}
