/*
 * Sends recorded package videos to a remote API, asks it to delete them, and records each upload
 * outcome on the video's database row. Configuration is read once in the constructor. Upload and
 * delete check the enabled flag, then the URL and key, and return false without any request when a
 * check fails. UploadVideoAsync loads the row in its own service scope, posts a multipart form of
 * metadata and files, and writes Uploaded or Failed with an error text. RetryPendingUploadsAsync
 * selects rows still NotUploaded or Failed and feeds their ids one by one to UploadVideoAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PackagingRecorderWin.Data;
using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Services
{
    public class VideoUploadService : IVideoUploadService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _config;
        private readonly ILogger<VideoUploadService> _logger;
        private readonly string _apiUrl;
        private readonly string _apiKey;
        private readonly bool _enabled;

        public VideoUploadService(
            IServiceProvider serviceProvider,
            HttpClient httpClient,
            IConfiguration config,
            ILogger<VideoUploadService> logger)
        {
            _serviceProvider = serviceProvider;
            _httpClient = httpClient;
            _config = config;
            _logger = logger;

            _apiUrl = _config["VideoUpload:ApiUrl"]?.TrimEnd('/') ?? "";
            _apiKey = _config["VideoUpload:ApiKey"] ?? "";
            // Uploads stay off unless VideoUpload:Enabled is set to true.
            _enabled = _config.GetValue<bool>("VideoUpload:Enabled", false);
        }

        /// <summary>
        /// Returns true only after a 2xx reply and false on every other exit; only the missing-file
        /// path and the request paths write a status to the row.
        /// </summary>
        public async Task<bool> UploadVideoAsync(Guid videoId)
        {
            if (!_enabled)
            {
                _logger.LogInformation("[UPLOAD] Bỏ qua upload video {VideoId} vì VideoUpload:Enabled = false.", videoId);
                return false;
            }

            if (string.IsNullOrWhiteSpace(_apiUrl) || string.IsNullOrWhiteSpace(_apiKey))
            {
                _logger.LogWarning("[UPLOAD] Thiếu cấu hình VideoUpload:ApiUrl hoặc VideoUpload:ApiKey trong appsettings.json.");
                return false;
            }

            // A fresh scope gives this call its own AppDbContext, disposed when the method
            // returns, so the service itself holds only the root provider.
            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Session is included because stationId and operator come from it; a video with no
            // session sends "0" and an empty operator.
            var video = await db.PackageVideos
                .Include(v => v.Session)
                .FirstOrDefaultAsync(v => v.Id == videoId);

            if (video == null)
            {
                _logger.LogWarning("[UPLOAD] Không tìm thấy video {VideoId} trong DB local.", videoId);
                return false;
            }

            // Both the wide-angle and close-up files are required, while composite and thumbnail
            // are added only when present. The row is marked Failed here, so later retry passes
            // will select it again.
            if (!File.Exists(video.WideAngleVideoPath) || !File.Exists(video.CloseUpVideoPath))
            {
                _logger.LogWarning("[UPLOAD] Video {VideoId} thiếu file nguồn trên đĩa, không thể upload.", videoId);
                video.UploadStatus = VideoUploadStatus.Failed;
                video.UploadError = "Thiếu file wide/close trên đĩa local";
                await db.SaveChangesAsync();
                return false;
            }

            try
            {
                using var form = new MultipartFormDataContent();
                form.Add(new StringContent(video.Id.ToString()), "videoId");
                form.Add(new StringContent(video.Session?.StationId.ToString() ?? "0"), "stationId");
                form.Add(new StringContent(video.TrackingNumber), "trackingNumber");
                form.Add(new StringContent(video.Session?.Operator ?? ""), "operator");
                // The "o" format writes a round-trip ISO 8601 timestamp.
                form.Add(new StringContent(video.CreatedDate.ToString("o")), "recordedDate");
                form.Add(new StringContent(video.VideoDuration.ToString()), "durationSeconds");
                form.Add(new StringContent(video.VideoFormat), "videoFormat");

                // These calls sit inside the try, so a file read error lands in the catch and
                // marks the row Failed.
                AddFile(form, video.WideAngleVideoPath, "wideAngleFile");
                AddFile(form, video.CloseUpVideoPath, "closeUpFile");
                if (!string.IsNullOrEmpty(video.CompositeVideoPath) && File.Exists(video.CompositeVideoPath))
                    AddFile(form, video.CompositeVideoPath, "compositeFile");
                if (!string.IsNullOrEmpty(video.ThumbnailPath) && File.Exists(video.ThumbnailPath))
                    AddFile(form, video.ThumbnailPath, "thumbnailFile");

                using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiUrl}/api/videos/upload");
                req.Headers.Add("X-Api-Key", _apiKey);
                req.Content = form;

                using var response = await _httpClient.SendAsync(req);
                // Any 2xx status counts as uploaded and clears a previous error.
                if (response.IsSuccessStatusCode)
                {
                    video.UploadStatus = VideoUploadStatus.Uploaded;
                    video.UploadedDate = DateTime.Now;
                    video.UploadError = null;
                    await db.SaveChangesAsync();
                    _logger.LogInformation("[UPLOAD] Video {VideoId} ({TrackingNumber}) upload thành công.", video.Id, video.TrackingNumber);
                    return true;
                }

                // The server's response body is stored with the numeric status, e.g. "HTTP 500:
                // ...".
                var body = await response.Content.ReadAsStringAsync();
                video.UploadStatus = VideoUploadStatus.Failed;
                video.UploadError = $"HTTP {(int)response.StatusCode}: {body}";
                await db.SaveChangesAsync();
                _logger.LogWarning("[UPLOAD] Video {VideoId} upload thất bại: HTTP {Status} - {Body}", video.Id, response.StatusCode, body);
                return false;
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and file read errors end here; the row is marked Failed
                // so a later retry pass picks it up.
                video.UploadStatus = VideoUploadStatus.Failed;
                video.UploadError = ex.Message;
                await db.SaveChangesAsync();
                _logger.LogWarning(ex, "[UPLOAD] Lỗi khi upload video {VideoId}, sẽ thử lại sau.", videoId);
                return false;
            }
        }

        /// <summary>
        /// Retries at most 50 not-yet-uploaded or failed videos per pass, newest first, one at a
        /// time; others wait for later passes.
        /// </summary>
        public async Task RetryPendingUploadsAsync()
        {
            if (!_enabled) return;

            using var scope = _serviceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Only ids are loaded; each upload reloads its row in its own scope, so this context
            // tracks no videos.
            var pending = await db.PackageVideos
                .Where(v => v.UploadStatus == VideoUploadStatus.NotUploaded
                         || v.UploadStatus == VideoUploadStatus.Failed)
                .OrderByDescending(v => v.CreatedDate)
                .Select(v => v.Id)
                .Take(50)
                .ToListAsync();

            if (pending.Count == 0) return;
            _logger.LogInformation("[UPLOAD] Tìm thấy {Count} video chưa upload, bắt đầu thử lại tuần tự.", pending.Count);

            foreach (var id in pending)
            {
                // Uploads are awaited one at a time, and the bool result is not used here.
                await UploadVideoAsync(id);
            }
        }

        /// <summary>
        /// Reads the whole file into memory and adds it as application/octet-stream under the given
        /// field name, keeping the file's own name as the part's file name.
        /// </summary>
        private static void AddFile(MultipartFormDataContent form, string path, string fieldName)
        {
            var fileBytes = File.ReadAllBytes(path);
            var content = new ByteArrayContent(fileBytes);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            form.Add(content, fieldName, Path.GetFileName(path));
        }

        public async Task<bool> DeleteVideoOnServerAsync(Guid videoId)
        {
            if (!_enabled)
            {
                _logger.LogInformation("[DELETE-SYNC] Bỏ qua xoá video {VideoId} trên server vì VideoUpload:Enabled = false.", videoId);
                return false;
            }

            if (string.IsNullOrWhiteSpace(_apiUrl) || string.IsNullOrWhiteSpace(_apiKey))
            {
                _logger.LogWarning("[DELETE-SYNC] Thiếu cấu hình VideoUpload:ApiUrl hoặc VideoUpload:ApiKey.");
                return false;
            }

            try
            {
                // Deletion is a POST to a /delete path with the video id in the URL, sent with the
                // same X-Api-Key header as uploads.
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiUrl}/api/videos/{videoId}/delete");
                req.Headers.Add("X-Api-Key", _apiKey);

                using var response = await _httpClient.SendAsync(req);
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("[DELETE-SYNC] Đã xoá video {VideoId} trên server.", videoId);
                    return true;
                }

                // A 404 counts as success: a video that was never uploaded, or was already
                // removed, leaves nothing to delete.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _logger.LogInformation("[DELETE-SYNC] Video {VideoId} không tồn tại trên server (có thể chưa từng upload).", videoId);
                    return true;
                }

                var body = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("[DELETE-SYNC] Xoá video {VideoId} trên server thất bại: HTTP {Status} - {Body}", videoId, response.StatusCode, body);
                return false;
            }
            catch (Exception ex)
            {
                // Unlike uploads, failures here change no database row, and the caller only gets
                // false.
                _logger.LogWarning(ex, "[DELETE-SYNC] Lỗi khi xoá video {VideoId} trên server.", videoId);
                return false;
            }
        }
    }
}
