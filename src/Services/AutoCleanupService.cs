using PackagingRecorderWin.Models.Entities;
using PackagingRecorderWin.Models.ViewModels;

namespace PackagingRecorderWin.Services;

// TODO: filled by its own issue
public class AutoCleanupService : IAutoCleanupService
{
    public void Start() { }
    public void Stop() { }
}
