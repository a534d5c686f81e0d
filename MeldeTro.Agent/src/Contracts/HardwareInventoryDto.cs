namespace MeldeTro.Contracts.Inventory;

/// <summary>
/// Hardware inventory of one machine, as the agent sends it to the server.
/// </summary>
public class HardwareInventoryDto
{
    public DateTime CollectedAt { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? ProcessorName { get; set; }
    public int ProcessorCores { get; set; }
    public int ProcessorLogicalProcessors { get; set; }
    public long TotalMemoryBytes { get; set; }
    public long TotalDiskSpaceBytes { get; set; }

    /// <summary>
    /// The disks, as a JSON array of DiskInfoDto.
    /// </summary>
    public string? DiskInfo { get; set; }

    /// <summary>
    /// The network adapters, as a JSON array of NetworkAdapterDto.
    /// </summary>
    public string? NetworkInfo { get; set; }

    public string? BiosVersion { get; set; }
    public DateTime? BiosDate { get; set; }
}
