/*
 * Checks that the upload-column step adds the three upload columns to a PackageVideos table
 * created without them, and that a second run adds no duplicates.
 */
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
    public void Upload_columns_are_added_to_an_old_table_once()
    {
        using var host = new TestHost();
        using var db = host.NewDb();
        // Replacing the table with a two-column version leaves it without any upload columns.
        db.Database.ExecuteSqlRaw("DROP TABLE PackageVideos");
        db.Database.ExecuteSqlRaw("CREATE TABLE PackageVideos (Id TEXT NOT NULL PRIMARY KEY, TrackingNumber TEXT NOT NULL)");
        db.EnsureUploadColumnsExist();
        // The second call must change nothing, so the final column list holds each name once.
        db.EnsureUploadColumnsExist();
        Assert.Equal(new[] { "Id", "TrackingNumber", "UploadStatus", "UploadedDate", "UploadError" }, Query(db, "PRAGMA table_info(PackageVideos)"));
    }
}
