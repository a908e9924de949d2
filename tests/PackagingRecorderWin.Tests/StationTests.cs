/*
 * Checks the station edit dialog in both modes. Editing copies a station's fields into a new
 * object stamped with a later created date and no modified date, and updating the original stamps
 * its modified date. A blank dialog yields an empty location and IP, with the station active.
 */
using PackagingRecorderWin.Forms;
using PackagingRecorderWin.Models.Entities;

namespace PackagingRecorderWin.Tests;

public class StationTests
{
    [Fact]
    public void Edit_dialog_adds_with_created_date_and_updates_with_modified_date()
    {
        var station = new PackagingStation { StationName = "Bàn 1", Location = "Kho A", IPAddress = "127.0.0.2", IsActive = false, CreatedDate = new DateTime(2026, 1, 1) };
        using var edit = new StationEditDialog(station);
        var copy = edit.GetStation();
        Assert.Equal(("Bàn 1", "Kho A", "127.0.0.2", false), (copy.StationName, copy.Location, copy.IPAddress, copy.IsActive));
        Assert.Null(copy.ModifiedDate);
        // GetStation stamps a fresh created date instead of copying the original one.
        Assert.True(copy.CreatedDate > station.CreatedDate);
        edit.UpdateStation(station);
        Assert.NotNull(station.ModifiedDate);

        using var add = new StationEditDialog();
        var added = add.GetStation();
        Assert.Equal(("", "", true), (added.Location, added.IPAddress, added.IsActive));
    }
}
