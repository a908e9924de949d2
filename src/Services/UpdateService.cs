using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Models.ViewModels;

namespace PackagingRecorderWin.Services;

// TODO: filled by its own issue
public class UpdateService : IUpdateService
{
    public string GetCurrentVersion() => throw new NotImplementedException();
    public Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<string> DownloadUpdateAsync(UpdateCheckResult info, IProgress<int> progress, CancellationToken ct = default) => throw new NotImplementedException();
    public void ApplyUpdateAndRestart(string zipFilePath, UpdateCheckResult info) => throw new NotImplementedException();
}
