using PackagingRecorderWin.Models;

namespace PackagingRecorderWin.Services;

/// <summary>
/// 자동 업데이트 서비스 인터페이스
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// 현재 버전 조회
    /// </summary>
    string GetCurrentVersion();

    /// <summary>
    /// 서버에서 최신 버전 확인
    /// </summary>
    Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default);

    /// <summary>
    /// 업데이트 파일 다운로드
    /// </summary>
    Task<string> DownloadUpdateAsync(UpdateCheckResult info, IProgress<int> progress, CancellationToken ct = default);

    /// <summary>
    /// 업데이트 적용 및 재시작 (Updater.exe 실행)
    /// </summary>
    void ApplyUpdateAndRestart(string zipFilePath, UpdateCheckResult info);
}
