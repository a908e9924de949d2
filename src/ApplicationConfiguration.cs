namespace PackagingRecorderWin;

/// <summary>
/// .NET 6+에서 소스 생성되는 ApplicationConfiguration의 net48용 대체
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
