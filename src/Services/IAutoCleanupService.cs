namespace PackagingRecorderWin.Services;

/// <summary>
/// DB/폴더 자동 정리 서비스 인터페이스
/// </summary>
public interface IAutoCleanupService
{
    /// <summary>
    /// 서비스 시작 (주기적 정리 실행)
    /// </summary>
    void Start();

    /// <summary>
    /// 서비스 중지
    /// </summary>
    void Stop();
}
