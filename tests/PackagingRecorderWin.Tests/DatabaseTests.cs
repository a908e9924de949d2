using Microsoft.EntityFrameworkCore;
using PackagingRecorderWin.Data;

namespace PackagingRecorderWin.Tests;

public class DatabaseTests
{
    private static List<string> Query(AppDbContext db, string sql)
    {
        var conn = db.Database.GetDbConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var list = new List<string>();
        while (reader.Read()) list.Add(reader.GetString(1));
        conn.Close();
        return list;
    }

    [Fact]
    public async Task Database_is_created_with_tables_and_upload_columns_and_works_async()
    {
        using var host = new TestHost();
        using var db = host.NewDb();
        var tables = Query(db, "SELECT type, name FROM sqlite_master WHERE type = 'table'");
        Assert.Contains("PackagingStations", tables);
        Assert.Contains("PackagingSessions", tables);
        Assert.Contains("PackageVideos", tables);
        Assert.Subset(new HashSet<string>(Query(db, "PRAGMA table_info(PackageVideos)")),
            new HashSet<string> { "UploadStatus", "UploadedDate", "UploadError" });
        // async EF Core calls must work under Mono (the facades)
        db.PackagingStations.Add(new Models.Entities.PackagingStation { StationName = "Bàn 1" });
        await db.SaveChangesAsync();
        Assert.Equal(1, await db.PackagingStations.CountAsync());
    }

    [Fact]
    public void Upload_columns_are_added_to_an_old_table_once()
    {
        using var host = new TestHost();
        using var db = host.NewDb();
        db.Database.ExecuteSqlRaw("DROP TABLE PackageVideos");
        db.Database.ExecuteSqlRaw("CREATE TABLE PackageVideos (Id TEXT NOT NULL PRIMARY KEY, TrackingNumber TEXT NOT NULL)");
        db.EnsureUploadColumnsExist();
        db.EnsureUploadColumnsExist();
        Assert.Equal(new[] { "Id", "TrackingNumber", "UploadStatus", "UploadedDate", "UploadError" }, Query(db, "PRAGMA table_info(PackageVideos)"));
    }
}
