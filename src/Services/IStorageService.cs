namespace PackagingRecorderWin.Services;

/// <summary>
/// 파일 저장소 서비스 인터페이스
/// </summary>
public interface IStorageService
{
    /// <summary>
    /// 영상 저장 기본 경로
    /// </summary>
    string GetVideoBasePath();

    /// <summary>
    /// 특정 날짜의 영상 저장 경로
    /// </summary>
    string GetVideoPathForDate(DateTime date);

    /// <summary>
    /// DB 파일 경로
    /// </summary>
    string GetDatabasePath();

    /// <summary>
    /// 백업 파일 저장 경로
    /// </summary>
    string GetBackupFolder();

    /// <summary>
    /// 가용 저장 공간 (바이트)
    /// </summary>
    long GetAvailableFreeSpace();

    /// <summary>
    /// 저장 공간 충분한지 확인
    /// </summary>
    bool EnsureSpaceAvailable(long requiredBytes);
}
