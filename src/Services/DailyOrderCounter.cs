using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PackagingRecorderWin.Data;

namespace PackagingRecorderWin.Services;

/// <summary>
/// 오늘 녹화 완료된 주문(영상) 수. DB에서 세므로 날짜가 바뀌면 자동으로 0부터 시작
/// </summary>
public class DailyOrderCounter
{
    private readonly IServiceProvider _serviceProvider;

    public DailyOrderCounter(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    public async Task<int> GetTodayCountAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var today = DateTime.Today;
        return await db.PackageVideos.CountAsync(v => v.CreatedDate >= today && v.EndTime != null);
    }
}
