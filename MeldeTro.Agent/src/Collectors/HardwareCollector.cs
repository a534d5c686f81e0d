using System.Management;
using MeldeTro.Contracts.Inventory;
using Microsoft.Extensions.Logging;

namespace MeldeTro.Agent.Collectors;

/// <summary>
/// Fills a HardwareInventoryDto from WMI queries. Each section is collected independently, so one
/// failing query leaves its fields unset without stopping the rest.
/// </summary>
public class HardwareCollector : IInventoryCollector<HardwareInventoryDto>
{
    private readonly ILogger<HardwareCollector> _logger;

    public HardwareCollector(ILogger<HardwareCollector> logger)
    {
        _logger = logger;
    }

    public async Task<HardwareInventoryDto> CollectAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting hardware inventory collection...");
        var inventory = new HardwareInventoryDto
        {
            CollectedAt = DateTime.UtcNow
        };

        // The WMI calls block, so they run on the thread pool. The token only prevents the work
        // from starting and is not checked between sections.
        await Task.Run(() =>
        {
            try
            {
                CollectComputerSystemInfo(inventory);
                CollectProcessorInfo(inventory);
                CollectMemoryInfo(inventory);
                CollectDiskInfo(inventory);
                CollectNetworkInfo(inventory);
                CollectBiosInfo(inventory);
            }
            catch (Exception ex)
            {
                // Each Collect method catches its own errors, so this is a last resort. Any
                // partial inventory is still returned.
                _logger.LogError(ex, "Error during hardware inventory collection");
            }
        }, cancellationToken);

        _logger.LogInformation("Hardware inventory collection completed");
        return inventory;
    }

    private void CollectComputerSystemInfo(HardwareInventoryDto inventory)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            foreach (var obj in searcher.Get())
            {
                inventory.Manufacturer = obj["Manufacturer"]?.ToString();
                inventory.Model = obj["Model"]?.ToString();
                // Only the first instance is read.
                break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect computer system info");
        }

        try
        {
            // The serial number comes from a separate query, so it can still be collected when the
            // computer system query fails.
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            foreach (var obj in searcher.Get())
            {
                inventory.SerialNumber = obj["SerialNumber"]?.ToString();
                break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect serial number");
        }
    }

    private void CollectProcessorInfo(HardwareInventoryDto inventory)
    {
        try
        {
            // Only the first processor is read. On a multi-socket machine the core counts cover
            // just that one socket.
            using var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
            foreach (var obj in searcher.Get())
            {
                inventory.ProcessorName = obj["Name"]?.ToString();
                // Convert.ToInt32 turns a null property into 0.
                inventory.ProcessorCores = Convert.ToInt32(obj["NumberOfCores"]);
                inventory.ProcessorLogicalProcessors = Convert.ToInt32(obj["NumberOfLogicalProcessors"]);
                break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect processor info");
        }
    }

    private void CollectMemoryInfo(HardwareInventoryDto inventory)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
            long totalMemory = 0;
            foreach (var obj in searcher.Get())
            {
                // Capacity is summed over all memory modules, and modules without a value are
                // skipped. For example, two 8 GiB modules give 17179869184 bytes. No modules gives
                // 0.
                if (obj["Capacity"] != null)
                {
                    totalMemory += Convert.ToInt64(obj["Capacity"]);
                }
            }
            inventory.TotalMemoryBytes = totalMemory;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect memory info");
        }
    }

    private void CollectDiskInfo(HardwareInventoryDto inventory)
    {
        try
        {
            var disks = new List<DiskInfoDto>();
            long totalSpace = 0;

            // DriveType=3 limits the query to local fixed disks.
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, VolumeName, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3"
            );
            
            foreach (var obj in searcher.Get())
            {
                // A missing Size or FreeSpace counts as 0. UsedSpaceBytes is then Size minus
                // FreeSpace, for example 500 GB − 120 GB = 380 GB.
                var size = obj["Size"] != null ? Convert.ToInt64(obj["Size"]) : 0L;
                var freeSpace = obj["FreeSpace"] != null ? Convert.ToInt64(obj["FreeSpace"]) : 0L;
                
                totalSpace += size;

                disks.Add(new DiskInfoDto
                {
                    DriveLetter = obj["DeviceID"]?.ToString() ?? "",
                    Label = obj["VolumeName"]?.ToString(),
                    FileSystem = obj["FileSystem"]?.ToString(),
                    SizeBytes = size,
                    FreeSpaceBytes = freeSpace,
                    UsedSpaceBytes = size - freeSpace
                });
            }

            // The disk list is stored as a JSON string, not as a structured property.
            inventory.DiskInfo = System.Text.Json.JsonSerializer.Serialize(disks);
            inventory.TotalDiskSpaceBytes = totalSpace;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect disk info");
        }
    }

    private void CollectNetworkInfo(HardwareInventoryDto inventory)
    {
        try
        {
            // Check all network adapters (physical and virtual)
            var adapters = new List<NetworkAdapterDto>();
            
            // First, get network adapters to check if they're connected
            var adapterStatuses = new Dictionary<int, (string name, string netConnectionStatus, string adapterType)>();
            // The statuses are keyed by Index so they can be joined to
            // Win32_NetworkAdapterConfiguration rows with the same Index.
            using (var adapterSearcher = new ManagementObjectSearcher(
                "SELECT Index, Name, NetConnectionStatus, AdapterType FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True OR NetConnectionStatus IS NOT NULL"
            ))
            {
                foreach (var obj in adapterSearcher.Get())
                {
                    var index = Convert.ToInt32(obj["Index"]);
                    var name = obj["Name"]?.ToString() ?? "";
                    var netConnectionStatus = obj["NetConnectionStatus"]?.ToString() ?? "";
                    var adapterType = obj["AdapterType"]?.ToString() ?? "";
                    adapterStatuses[index] = (name, netConnectionStatus, adapterType);
                }
            }

            // Now get network adapter configurations
            using var searcher = new ManagementObjectSearcher(
                "SELECT Index, Description, MACAddress, IPAddress, IPSubnet, IPEnabled, DHCPEnabled, DHCPServer, DNSServerSearchOrder, DefaultIPGateway FROM Win32_NetworkAdapterConfiguration WHERE MACAddress IS NOT NULL OR IPEnabled=True"
            );
            
            foreach (var obj in searcher.Get())
            {
                var index = Convert.ToInt32(obj["Index"]);
                var macAddress = obj["MACAddress"]?.ToString() ?? "";
                // Multi-valued WMI properties arrive as string arrays. Anything else, including
                // null, becomes an empty list.
                var ipAddresses = obj["IPAddress"] as string[] ?? Array.Empty<string>();
                var subnetMasks = obj["IPSubnet"] as string[] ?? Array.Empty<string>();
                var dnsServers = obj["DNSServerSearchOrder"] as string[] ?? Array.Empty<string>();
                var gateways = obj["DefaultIPGateway"] as string[] ?? Array.Empty<string>();
                var description = obj["Description"]?.ToString() ?? "Unknown Adapter";
                
                // Only include adapters that have MAC address or IP addresses
                if (!string.IsNullOrEmpty(macAddress) || ipAddresses.Any())
                {
                    // Determine connection status
                    string connectionStatus = "Unknown";
                    if (adapterStatuses.TryGetValue(index, out var statusInfo))
                    {
                        // Known NetConnectionStatus codes map to text. An empty or unlisted code
                        // falls back to "Connected" if any IP is bound, and "Disconnected"
                        // otherwise.
                        connectionStatus = statusInfo.netConnectionStatus switch
                        {
                            "0" => "Disconnected",
                            "1" => "Connecting",
                            "2" => "Connected",
                            "3" => "Disconnecting",
                            "4" => "Hardware not present",
                            "5" => "Hardware disabled",
                            "6" => "Hardware malfunction",
                            "7" => "Media disconnected",
                            "8" => "Authenticating",
                            "9" => "Authentication succeeded",
                            "10" => "Authentication failed",
                            "11" => "Invalid address",
                            "12" => "Credentials required",
                            _ => ipAddresses.Any() ? "Connected" : "Disconnected"
                        };
                    }
                    else
                    {
                        // If no adapter status found, check if it has IP addresses
                        connectionStatus = ipAddresses.Any() ? "Connected" : "Disconnected";
                    }

                    adapters.Add(new NetworkAdapterDto
                    {
                        Name = description,
                        Description = description,
                        MacAddress = macAddress,
                        IpAddresses = ipAddresses.ToList(),
                        SubnetMasks = subnetMasks.ToList(),
                        DhcpEnabled = obj["DHCPEnabled"] != null && Convert.ToBoolean(obj["DHCPEnabled"]),
                        DhcpServer = obj["DHCPServer"]?.ToString(),
                        DnsServers = dnsServers.ToList(),
                        DefaultGateway = gateways.FirstOrDefault(),
                        ConnectionStatus = connectionStatus
                    });
                }
            }

            // Sort: Connected adapters first, then by name
            adapters = adapters
                .OrderByDescending(a => a.ConnectionStatus == "Connected")
                .ThenBy(a => a.Name)
                .ToList();

            inventory.NetworkInfo = System.Text.Json.JsonSerializer.Serialize(adapters);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect network info");
        }
    }

    private void CollectBiosInfo(HardwareInventoryDto inventory)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            foreach (var obj in searcher.Get())
            {
                inventory.BiosVersion = obj["SMBIOSBIOSVersion"]?.ToString();
                var releaseDate = obj["ReleaseDate"]?.ToString();
                if (!string.IsNullOrEmpty(releaseDate))
                {
                    // ReleaseDate is in CIM datetime format. A parse failure throws into the catch
                    // below, and BiosVersion stays set because it was assigned first.
                    inventory.BiosDate = ManagementDateTimeConverter.ToDateTime(releaseDate);
                }
                break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to collect BIOS info");
        }
    }
}

public class DiskInfoDto
{
    public string DriveLetter { get; set; } = "";
    public string? Label { get; set; }
    public string? FileSystem { get; set; }
    public long SizeBytes { get; set; }
    public long FreeSpaceBytes { get; set; }
    public long UsedSpaceBytes { get; set; }
    /// <summary>
    /// A zero size gives 0 instead of dividing by zero. For example, 380 used of 500 gives 76.
    /// </summary>
    public double UsedPercent => SizeBytes > 0 ? (double)UsedSpaceBytes / SizeBytes * 100 : 0;
}

public class NetworkAdapterDto
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string MacAddress { get; set; } = "";
    public List<string> IpAddresses { get; set; } = new();
    public List<string> SubnetMasks { get; set; } = new();
    public bool DhcpEnabled { get; set; }
    public string? DhcpServer { get; set; }
    public List<string> DnsServers { get; set; } = new();
    public string? DefaultGateway { get; set; }
    public string ConnectionStatus { get; set; } = "";
}
