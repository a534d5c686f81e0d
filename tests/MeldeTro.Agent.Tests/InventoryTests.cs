using System.Text.Json;
using MeldeTro.Agent.Collectors;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeldeTro.Agent.Tests;

/// <summary>
/// The collectors on the WMI and registry stand-ins, filled from Data/wmi.json and Data/registry.json.
/// </summary>
public class InventoryTests
{
    public InventoryTests() => StandIns.Use();

    [Fact]
    public async Task HardwareCollector_SumsModulesAndFixedDisks_ConnectedAdapterFirst_MissingClassLeavesOnlyItsFields()
    {
        var inventory = await new HardwareCollector(NullLogger<HardwareCollector>.Instance).CollectAsync();

        Assert.Null(inventory.Manufacturer);
        Assert.Equal("SN-1", inventory.SerialNumber);
        Assert.Equal(4, inventory.ProcessorCores);
        Assert.Equal(17179869184, inventory.TotalMemoryBytes);
        Assert.Equal(500000000000, inventory.TotalDiskSpaceBytes);
        var disk = Assert.Single(JsonSerializer.Deserialize<List<DiskInfoDto>>(inventory.DiskInfo!)!);
        Assert.Equal(("C:", 380000000000), (disk.DriveLetter, disk.UsedSpaceBytes));
        var adapters = JsonSerializer.Deserialize<List<NetworkAdapterDto>>(inventory.NetworkInfo!)!;
        Assert.Equal(new[] { ("B Ethernet adapter", "Connected"), ("A Wi-Fi adapter", "Media disconnected") },
            adapters.Select(a => (a.Name, a.ConnectionStatus)));
        Assert.Equal(new[] { "192.168.1.10" }, adapters[0].IpAddresses);
        Assert.Equal("192.168.1.1", adapters[0].DefaultGateway);
        Assert.Equal(new DateTime(2024, 1, 15), inventory.BiosDate!.Value.ToUniversalTime().Date);
    }

    [Fact]
    public async Task SoftwareCollector_SkipsHiddenChildAndDuplicateEntries_AddsProductsOnlyWmiKnows()
    {
        var software = (await new SoftwareCollector(NullLogger<SoftwareCollector>.Instance).CollectAsync())
            .OrderBy(s => s.Name).ToList();

        Assert.Equal(new[] { "Editor", "Tool From Msi" }, software.Select(s => s.Name));
        Assert.Equal("Acme", software[0].Publisher);
        Assert.Equal(new DateTime(2024, 1, 15), software[0].InstallDate);
        Assert.Equal(2048 * 1024, software[0].EstimatedSizeBytes);
        Assert.Equal(new DateTime(2023, 3, 1), software[1].InstallDate);
    }
}
