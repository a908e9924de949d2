/*
 * Contract for creating, restoring, listing and pruning backups; restore reports success as a
 * bool.
 */
namespace PackagingRecorderWin.Services;

public interface IBackupRestoreService
{
    Task<string> CreateBackupAsync();
    Task<bool> RestoreBackupAsync(string backupFilePath);
    List<string> GetBackupFiles();
    void DeleteOldBackups(int keepCount);
}
