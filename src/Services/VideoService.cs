using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Models.ViewModels;

namespace PackagingRecorderWin.Services;

// TODO: filled by its own issue
public class VideoService : IVideoService
{
    public Task<PackageVideo> StartVideoAsync(Guid sessionId, string trackingNumber) => throw new NotImplementedException();
    public Task<PackageVideo> StopVideoAsync(Guid videoId) => throw new NotImplementedException();
    public Task<PackageVideo> SaveVideoFromLocalFilesAsync(Guid videoId, string wideAngleFilePath, string? closeUpFilePath) => throw new NotImplementedException();
    public Task<string?> GenerateThumbnailAsync(string videoPath, Guid videoId) => throw new NotImplementedException();
    public Task<PackageVideo?> GetVideoByTrackingNumberAsync(string trackingNumber) => throw new NotImplementedException();
    public Task<List<PackageVideo>> SearchVideosAsync(DateTime? fromDate, DateTime? toDate, string? trackingNumber) => throw new NotImplementedException();
    public Task<bool> DeleteVideoAsync(Guid videoId) => throw new NotImplementedException();
    public Task<PackageVideo?> GetVideoByVideoIdAsync(Guid videoId) => throw new NotImplementedException();
    public Task<int> CleanupOrphanedFilesAsync() => throw new NotImplementedException();
    public Task<(bool success, string mp4Path, string trackingNumber)> ConvertToMp4OnDemandAsync(string videoPath) => throw new NotImplementedException();
    public (string mp4Path, string aviPath) GetVideoPaths(string originalPath) => throw new NotImplementedException();
    public Task<bool> IsTrackingNumberExistsAsync(string trackingNumber) => throw new NotImplementedException();
    public Task<string?> CompositeVideosAsync(Guid videoId, string? trackingNumber = null) => throw new NotImplementedException();
}
