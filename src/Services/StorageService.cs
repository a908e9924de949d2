using Microsoft.Extensions.Configuration;

namespace PackagingRecorderWin.Services;

public class StorageService : IStorageService
{
    private readonly IConfiguration _config;

    public StorageService(IConfiguration config)
    {
        _config = config;
    }

    /// <summary>
    /// %LocalAppData%\PackagingRecorder (Program과 같은 폴더)
    /// </summary>
    public static string GetAppDataFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PackagingRecorder");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string GetVideoBasePath()
    {
        var basePath = _config["VideoStorage:BasePath"];
        if (string.IsNullOrWhiteSpace(basePath))
            basePath = Path.Combine(GetAppDataFolder(), "Videos");
        Directory.CreateDirectory(basePath);
        return basePath;
    }

    public string GetVideoPathForDate(DateTime date)
    {
        var path = _config.GetValue("VideoStorage:DailySubfolders", true)
            ? Path.Combine(GetVideoBasePath(), date.ToString("yyyy-MM-dd"))
            : GetVideoBasePath();
        Directory.CreateDirectory(path);
        return path;
    }

    public string GetDatabasePath() => Path.Combine(GetAppDataFolder(), "Data", "packaging.db");

    public string GetBackupFolder()
    {
        var folder = Path.Combine(GetAppDataFolder(), "Backups");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public long GetAvailableFreeSpace()
    {
        var root = Path.GetPathRoot(Path.GetFullPath(GetVideoBasePath()));
        return new DriveInfo(root!).AvailableFreeSpace;
    }

    public bool EnsureSpaceAvailable(long requiredBytes)
    {
        var criticalBytes = _config.GetValue("Storage:CriticalFreeSpaceGB", 5) * 1024L * 1024 * 1024;
        return GetAvailableFreeSpace() - requiredBytes >= criticalBytes;
    }
}
