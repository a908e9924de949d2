using PackagingRecorderWin.Models;

namespace PackagingRecorderWin.Services;

/// <summary>
/// 사용자 설정 서비스 인터페이스
/// </summary>
public interface IUserSettingsService
{
    /// <summary>
    /// 설정 로드
    /// </summary>
    UserSettings Load();

    /// <summary>
    /// 설정 저장
    /// </summary>
    void Save(UserSettings settings);

    /// <summary>
    /// 설정 파일 경로
    /// </summary>
    string GetSettingsFilePath();
}
