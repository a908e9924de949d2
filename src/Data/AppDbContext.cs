using Microsoft.EntityFrameworkCore;
using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<PackagingStation> PackagingStations => Set<PackagingStation>();
    public DbSet<PackagingSession> PackagingSessions => Set<PackagingSession>();
    public DbSet<PackageVideo> PackageVideos => Set<PackageVideo>();

    /// <summary>
    /// 업로드 컬럼이 없는 예전 DB에 UploadStatus, UploadedDate, UploadError 컬럼 추가 (idempotent)
    /// </summary>
    public void EnsureUploadColumnsExist()
    {
        var conn = Database.GetDbConnection();
        // The connection is opened only if it was closed, and the finally block closes it only in
        // that case, so a connection EF already holds open is left as it was.
        var wasOpen = conn.State == System.Data.ConnectionState.Open;
        if (!wasOpen) conn.Open();
        try
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(PackageVideos)";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) columns.Add(reader.GetString(1));
            }
            var wanted = new[] { ("UploadStatus", "INTEGER NOT NULL DEFAULT 0"), ("UploadedDate", "TEXT NULL"), ("UploadError", "TEXT NULL") };
            foreach (var (name, type) in wanted.Where(w => !columns.Contains(w.Item1)))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"ALTER TABLE PackageVideos ADD COLUMN {name} {type}";
                cmd.ExecuteNonQuery();
            }
        }
        finally
        {
            if (!wasOpen) conn.Close();
        }
    }
}
