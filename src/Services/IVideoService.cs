using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Services;

/// <summary>
/// 영상 관련 서비스 인터페이스
/// </summary>
public interface IVideoService
{
    /// <summary>
    /// 영상 녹화 시작
    /// </summary>
    Task<PackageVideo> StartVideoAsync(Guid sessionId, string trackingNumber);

    /// <summary>
    /// 영상 녹화 종료
    /// </summary>
    Task<PackageVideo> StopVideoAsync(Guid videoId);

    /// <summary>
    /// FFmpeg 없이 파일 직접 저장 (Video VB용)
    /// </summary>
    /// <param name="videoId">영상 ID</param>
    /// <param name="wideAngleFilePath">광각 파일 경로 (원본 파일)</param>
    /// <param name="closeUpFilePath">근접 비디오 파일 경로 (null이면 MP4 파일에서 추출)</param>
    Task<PackageVideo> SaveVideoFromLocalFilesAsync(Guid videoId, string wideAngleFilePath, string? closeUpFilePath);

    /// <summary>
    /// 썸네일 생성
    /// </summary>
    Task<string?> GenerateThumbnailAsync(string videoPath, Guid videoId);

    /// <summary>
    /// 운송장 번호로 영상 조회
    /// </summary>
    Task<PackageVideo?> GetVideoByTrackingNumberAsync(string trackingNumber);

    /// <summary>
    /// 영상 검색
    /// </summary>
    Task<List<PackageVideo>> SearchVideosAsync(DateTime? fromDate, DateTime? toDate, string? trackingNumber);

    /// <summary>
    /// 영상 삭제
    /// </summary>
    Task<bool> DeleteVideoAsync(Guid videoId);

    /// <summary>
    /// 영상 ID로 영상 조회
    /// </summary>
    Task<PackageVideo?> GetVideoByVideoIdAsync(Guid videoId);

    /// <summary>
    /// 고아 파일 정리 (DB에 없는 영상 파일)
    /// </summary>
    /// <returns>삭제된 파일 수</returns>
    Task<int> CleanupOrphanedFilesAsync();

    /// <summary>
    /// 온디맨드 MP4 변환 (운송장 번호 입력 시 호출)
    /// </summary>
    /// <param name="videoPath">찾는 경로</param>
    /// <returns>변환 성공 여부, MP4 전체 경로, 최종 운송장번호</returns>
    Task<(bool success, string mp4Path, string trackingNumber)> ConvertToMp4OnDemandAsync(string videoPath);

    /// <summary>
    /// 영상 경로 조회 (DB에는 .mp4로 저장됨, 실제 파일은 .avi)
    /// </summary>
    (string mp4Path, string aviPath) GetVideoPaths(string originalPath);

    /// <summary>
    /// 운송장번호 중복 확인 (DB + 파일 시스템 검증)
    /// DB에 있어도 실제 파일이 없으면 "없음"으로 처리
    /// </summary>
    Task<bool> IsTrackingNumberExistsAsync(string trackingNumber);

    /// <summary>
    /// 근접 비디오 사후 합성 (Post-Encoding)
    /// 좌측 하단 근접 비디오를 광각에 합성하여 MP4로 변환
    /// </summary>
    /// <param name="videoId">합성할 영상 ID</param>
    /// <param name="trackingNumber">운송장번호 (null이면 단일 녹화, 값이면 다중 녹화)</param>
    /// <returns>합성된 MP4 파일 경로 (실패 시 null)</returns>
    Task<string?> CompositeVideosAsync(Guid videoId, string? trackingNumber = null);
}
