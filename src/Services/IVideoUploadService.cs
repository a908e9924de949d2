/*
 * Contract for uploading videos, retrying pending uploads and deleting videos on the server,
 * identified by Guid.
 */
namespace PackagingRecorderWin.Services;

public interface IVideoUploadService
{
    Task<bool> UploadVideoAsync(Guid videoId);
    Task RetryPendingUploadsAsync();
    Task<bool> DeleteVideoOnServerAsync(Guid videoId);
}
