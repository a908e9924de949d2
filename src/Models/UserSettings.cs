namespace PackagingRecorderWin.Models
{
    /// <summary>
    /// Model chứa tất cả cài đặt user có thể chỉnh sửa trong Settings UI
    /// </summary>
    public class UserSettings
    {
        public StorageSettings Storage { get; set; } = new();
        public VideoStorageSettings VideoStorage { get; set; } = new();
        public FfmpegSettings FFmpeg { get; set; } = new();
        public FfprobeSettings Ffprobe { get; set; } = new();
        public ScanConfigSettings ScanConfig { get; set; } = new();
        public VideoEncodingSettings VideoEncoding { get; set; } = new();
    }

    public class StorageSettings
    {
        /// <summary>
        /// Sizes are in GB, KeepLatestDays in days and CleanupIntervalHours in hours.
        /// </summary>
        public int CriticalFreeSpaceGB { get; set; } = 5;
        public int KeepLatestDays { get; set; } = 30;
        public double MaxTotalSizeGB { get; set; } = 100;
        public int CleanupIntervalHours { get; set; } = 24;
    }

    public class VideoStorageSettings
    {
        /// <summary>
        /// Empty means no user-chosen folder is set.
        /// </summary>
        public string BasePath { get; set; } = "";
        public bool DailySubfolders { get; set; } = true;
        /// <summary>
        /// Limit in megabytes, e.g. 500 is about 0.5 GB.
        /// </summary>
        public int MaxVideoSizeMB { get; set; } = 500;
    }

    public class FfmpegSettings
    {
        /// <summary>
        /// Default install location; user settings replace it when FFmpeg is installed elsewhere.
        /// </summary>
        public string Path { get; set; } = @"C:\FFmpeg\bin\ffmpeg.exe";
    }

    public class FfprobeSettings
    {
        public string Path { get; set; } = @"C:\FFmpeg\bin\ffprobe.exe";
    }

    /// <summary>
    /// Cấu hình quét mã vạch
    /// </summary>
    public class ScanConfigSettings
    {
        // Thời gian cooldown sau khi phát hiện mã vạch (ms)
        public int SCAN_COOLDOWN_AFTER_DETECTION { get; set; } = 5000;

        // Thời gian tối đa chờ quét (ms)
        public int NO_SCAN_TIMEOUT { get; set; } = 180000;

        // Thời gian cooldown giữa các lần scan (ms)
        public int SCAN_COOLDOWN { get; set; } = 1000;
    }

    /// <summary>
    /// Passed to FFmpeg: higher CRF gives smaller files at lower quality, and "ultrafast" trades
    /// file size for encoding speed.
    /// </summary>
    public class VideoEncodingSettings
    {
        public int FrameRate { get; set; } = 25;
        public int CRF { get; set; } = 28;
        public string Preset { get; set; } = "ultrafast";
    }
}
