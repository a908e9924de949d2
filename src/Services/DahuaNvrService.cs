using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Models.ViewModels;

namespace PackagingRecorderWin.Services;

// TODO: filled by its own issue
public class DahuaNvrService : IDahuaNvrService
{
    public Task<bool> DownloadVideoAsync(int channel, DateTime start, DateTime end, string outputMp4Path, CancellationToken ct = default) => throw new NotImplementedException();
}
