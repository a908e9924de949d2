using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace PackagingRecorderWin.Services;

/// <summary>
/// user_settings.json (Program이 appsettings.json 위에 병합하는 파일) 로드/저장
/// </summary>
public class UserSettingsService : IUserSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IConfiguration _config;

    public UserSettingsService(IConfiguration config)
    {
        _config = config;
    }

    public string GetSettingsFilePath() => Path.Combine(StorageService.GetAppDataFolder(), "user_settings.json");

    public UserSettings Load()
    {
        var path = GetSettingsFilePath();
        // 아직 저장된 적이 없으면 appsettings.json의 현재 값으로 시작
        if (!File.Exists(path))
        {
            var settings = new UserSettings();
            _config.Bind(settings);
            return settings;
        }
        return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path)) ?? new UserSettings();
    }

    public void Save(UserSettings settings)
    {
        File.WriteAllText(GetSettingsFilePath(), JsonSerializer.Serialize(settings, JsonOptions));
    }
}
