/*
 * Packing station entity edited through the station dialog. New stations default to active, and
 * only active stations are loaded by the batch camera service.
 */
namespace PackagingRecorderWin.Models.Entities;

public class PackagingStation
{
    public int Id { get; set; }
    public string StationName { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string IPAddress { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? ModifiedDate { get; set; }
}
