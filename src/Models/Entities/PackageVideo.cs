/*
 * Record for one recorded package clip: tracking number, wide-angle and close-up file paths,
 * optional composite and thumbnail paths, status, timing, size and upload state. A new instance
 * gets a fresh Id, starts in Recording status and is timestamped when it is constructed.
 */
namespace PackagingRecorderWin.Models.Entities;

public class PackageVideo
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SessionId { get; set; }
    public PackagingSession? Session { get; set; }
    public string TrackingNumber { get; set; } = string.Empty;
    public string WideAngleVideoPath { get; set; } = string.Empty;
    public string CloseUpVideoPath { get; set; } = string.Empty;
    public string? CompositeVideoPath { get; set; }
    public string? ThumbnailPath { get; set; }
    public PackagingStatus Status { get; set; } = PackagingStatus.Recording;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime StartTime { get; set; } = DateTime.Now;
    public DateTime? EndTime { get; set; }
    // 초 단위
    public int VideoDuration { get; set; }
    /// <summary>
    /// The cleanup service uses FileSize as the clip's size when none of its files exist on disk.
    /// </summary>
    public long FileSize { get; set; }
    public string VideoFormat { get; set; } = "mp4";
    public VideoUploadStatus UploadStatus { get; set; } = VideoUploadStatus.NotUploaded;
    public DateTime? UploadedDate { get; set; }
    public string? UploadError { get; set; }
}
