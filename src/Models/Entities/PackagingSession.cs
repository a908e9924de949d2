namespace PackagingRecorderWin.Models.Entities;

/// <summary>
/// 작업자 한 명의 포장 세션 (녹화 화면 한 번)
/// </summary>
public class PackagingSession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int StationId { get; set; }
    public string Operator { get; set; } = string.Empty;
    public PackagingStatus Status { get; set; } = PackagingStatus.Pending;
    public DateTime StartTime { get; set; } = DateTime.Now;
    public DateTime? EndTime { get; set; }
    public List<PackageVideo> Videos { get; set; } = new();
}
