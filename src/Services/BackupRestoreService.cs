/*
 * Backs up and restores the application's SQLite database file as zip archives kept in the folder
 * given by the storage service. A backup copies the database to a temporary file and zips that
 * copy under the entry name packaging.db. A restore extracts an entry to a temporary file and then
 * copies it over the database path. Backups are listed newest first by creation time, and that
 * order decides which files are pruned.
 */
using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace PackagingRecorderWin.Services
{
    public class BackupRestoreService : IBackupRestoreService
    {
        private readonly IStorageService _storage;
        private readonly ILogger<BackupRestoreService> _logger;

        public BackupRestoreService(IStorageService storage, ILogger<BackupRestoreService> logger)
        {
            _storage = storage;
            _logger = logger;
        }

        public async Task<string> CreateBackupAsync()
        {
            // Runs the file work on a thread-pool thread so callers are not blocked; errors are
            // logged and then rethrown to the caller.
            return await Task.Run(() =>
            {
                try
                {
                    var backupFolder = _storage.GetBackupFolder();
                    // The timestamp has one-second resolution, so two backups in the same second
                    // get the same name and FileMode.Create overwrites the first.
                    var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    var zipName = $"packaging_backup_{ts}.zip";
                    var zipPath = Path.Combine(backupFolder, zipName);

                    // Copy DB to temp file and zip it
                    var dbPath = _storage.GetDatabasePath();
                    var tempDb = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".db");
                    try
                    {
                        // FileShare.Read lets other readers keep the file open during the copy;
                        // the zip is built from the temporary copy, not the database file itself.
                        using (var src = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var dest = new FileStream(tempDb, FileMode.Create, FileAccess.Write))
                            src.CopyTo(dest);

                        using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
                        using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
                        {
                            archive.CreateEntryFromFile(tempDb, "packaging.db");
                        }
                    }
                    finally
                    {
                        // Runs whether or not zipping succeeded, so the temporary copy is removed
                        // even when archive creation fails.
                        File.Delete(tempDb);
                    }

                    _logger.LogInformation("Backup created: {BackupPath}", zipPath);
                    return zipPath;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Backup failed");
                    throw;
                }
            });
        }

        public async Task<bool> RestoreBackupAsync(string backupFilePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // A missing file returns false without throwing; every other failure,
                    // including an archive with no .db entry, is logged and also returns false.
                    if (!File.Exists(backupFilePath)) return false;

                    var dbPath = _storage.GetDatabasePath();
                    var tempDb = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".db");

                    try
                    {
                        using (var archive = ZipFile.OpenRead(backupFilePath))
                        {
                            // Flexible extraction: prefer exact name, otherwise take first .db entry
                            var entry = archive.GetEntry("packaging.db");
                            if (entry == null)
                                entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".db"));
                            if (entry == null) throw new InvalidDataException("No database file found in backup");

                            entry.ExtractToFile(tempDb, overwrite: true);
                        }

                        // Replace DB
                        File.Copy(tempDb, dbPath, overwrite: true);
                    }
                    finally
                    {
                        if (File.Exists(tempDb)) File.Delete(tempDb);
                    }

                    _logger.LogInformation("Restored database from {BackupPath}", backupFilePath);
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Restore failed");
                    return false;
                }
            });
        }

        public List<string> GetBackupFiles()
        {
            var folder = _storage.GetBackupFolder();
            if (!Directory.Exists(folder)) return new List<string>();
            // Sorted newest first by creation time, so index 0 is the latest backup.
            return Directory.GetFiles(folder, "*.zip").OrderByDescending(f => File.GetCreationTime(f)).ToList();
        }

        public void DeleteOldBackups(int keepCount)
        {
            var files = GetBackupFiles();
            // Example: with 7 backups and keepCount 5, the files at positions 5 and 6 (the two
            // oldest) are deleted; with 5 or fewer nothing is removed.
            if (files.Count <= keepCount) return;
            foreach (var f in files.Skip(keepCount))
            {
                // Deletion errors are swallowed, so a locked file simply stays and the loop moves
                // on.
                try { File.Delete(f); } catch { }
            }
        }
    }
}
