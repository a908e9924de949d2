namespace PackagingRecorderWin.Services;

/// <summary>
/// 다후아 NVR RPC2 서비스 인터페이스
/// </summary>
public interface IDahuaNvrService
{
    /// <summary>
    /// 채널별 NVR 영상 다운로드 (.dav -> .mp4 변환)
    /// </summary>
    Task<bool> DownloadVideoAsync(int channel, DateTime start, DateTime end, string outputMp4Path, CancellationToken ct = default);
}
