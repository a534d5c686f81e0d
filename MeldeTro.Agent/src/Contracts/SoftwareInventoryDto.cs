namespace MeldeTro.Contracts.Inventory;

/// <summary>
/// One installed application, as the agent sends it to the server.
/// </summary>
public class SoftwareInventoryDto
{
    public string Name { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public string? InstallLocation { get; set; }
    public DateTime? InstallDate { get; set; }
    public long? EstimatedSizeBytes { get; set; }
    public DateTime CollectedAt { get; set; }
}
