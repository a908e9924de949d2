namespace PackagingRecorderWin.Models.Entities;

/// <summary>
/// 포장 작업대 (bàn đóng gói)
/// </summary>
public class PackagingStation
{
    public int Id { get; set; }
    public string StationName { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    /// <summary>
    /// IP 카메라 주소 (IPCameraService의 URL 템플릿에 들어감)
    /// </summary>
    public string IPAddress { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }
}
