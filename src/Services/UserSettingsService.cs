/*
 * Loads settings by layering a JSON file from the app data folder over the current configuration
 * and binding the result to a new UserSettings, and saves by writing the whole object back to that
 * file as indented JSON.
 */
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
        // 현재 설정 위에 저장된 파일을 병합 (파일에 없는 키는 appsettings.json 값)
        var settings = new UserSettings();
        // Later sources win, so file keys override config; optional: true lets a missing file fall
        // back to config alone.
        new ConfigurationBuilder().AddConfiguration(_config)
            .AddJsonFile(GetSettingsFilePath(), optional: true, reloadOnChange: false)
            .Build().Bind(settings);
        return settings;
    }

    public void Save(UserSettings settings)
    {
        // Overwrites the file with every property, not just changed ones.
        File.WriteAllText(GetSettingsFilePath(), JsonSerializer.Serialize(settings, JsonOptions));
    }
}
