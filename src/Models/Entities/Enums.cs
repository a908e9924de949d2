namespace PackagingRecorderWin.Models.Entities;

/// <summary>
/// 포장 작업 상태
/// </summary>
public enum PackagingStatus
{
    /// <summary>대기</summary>
    Pending = 0,
    /// <summary>녹화 중</summary>
    Recording = 1,
    /// <summary>완료</summary>
    Completed = 2,
    /// <summary>오류</summary>
    Error = 3,
    /// <summary>취소</summary>
    Cancelled = 4
}

/// <summary>
/// 영상 업로드 상태
/// </summary>
public enum VideoUploadStatus
{
    /// <summary>미전송</summary>
    NotUploaded = 0,
    /// <summary>전송 완료</summary>
    Uploaded = 1,
    /// <summary>오류</summary>
    Failed = 2
}
