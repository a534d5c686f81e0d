/*
 * Builds a list of installed software by reading the machine's uninstall registry keys and then
 * querying WMI's Win32_Product class. Both steps write into one dictionary keyed by
 * "name|version", and each skips keys already present, so a registry entry wins over a WMI entry
 * for the same name and version. Collection runs on a thread-pool task. Errors are logged rather
 * than thrown, so callers always get whatever was gathered, which may be empty.
 */
using MeldeTro.Contracts.Inventory;
using Microsoft.Extensions.Logging;

namespace MeldeTro.Agent.Collectors;

/// <summary>
/// Interface for inventory collectors.
/// </summary>
public interface IInventoryCollector<T>
{
    /// <summary>
    /// Implementations return the collected inventory as a single awaited result.
    /// </summary>
    Task<T> CollectAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Collects installed software inventory from Windows registry.
/// </summary>
public class SoftwareCollector : IInventoryCollector<IEnumerable<SoftwareInventoryDto>>
{
    private readonly ILogger<SoftwareCollector> _logger;

    public SoftwareCollector(ILogger<SoftwareCollector> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The dictionary is shared by both collection steps, so the registry step must run first to
    /// take precedence on duplicates.
    /// </summary>
    public async Task<IEnumerable<SoftwareInventoryDto>> CollectAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting software inventory collection...");

        // The key joins display name and version, e.g. "Foo" and "1.2" give "Foo|1.2", and a
        // missing version gives "Foo|".
        var software = new Dictionary<string, SoftwareInventoryDto>();

        await Task.Run(() =>
        {
            // The registry step catches its own errors, so this outer catch skips WMI only if
            // something escapes those handlers.
            try
            {
                // Collect from both 32-bit and 64-bit registry hives
                CollectFromRegistry(software);
                CollectFromWmi(software);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during software inventory collection");
            }
        }, cancellationToken);

        _logger.LogInformation("Software inventory collection completed. Found {Count} applications", software.Count);
        // This returns the dictionary's live Values view rather than a separate list.
        return software.Values;
    }

    private void CollectFromRegistry(Dictionary<string, SoftwareInventoryDto> software)
    {
        // The same name and version found under both paths is recorded once, from the first path.
        foreach (var basePath in RegistryPaths)
        {
            try
            {
                using var baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(basePath);
                // A path that does not exist opens as null and is skipped without logging.
                if (baseKey == null)
                {
                    continue;
                }

                foreach (var subKeyName in baseKey.GetSubKeyNames())
                {
                    // The per-entry try lets one unreadable entry be skipped without losing the
                    // rest of that path.
                    try
                    {
                        using var subKey = baseKey.OpenSubKey(subKeyName);
                        if (subKey == null)
                        {
                            continue;
                        }

                        var displayName = subKey.GetValue("DisplayName")?.ToString();
                        if (string.IsNullOrWhiteSpace(displayName))
                        {
                            continue;
                        }

                        // Skip Windows updates and hidden entries
                        var systemComponent = subKey.GetValue("SystemComponent");
                        // A SystemComponent value that cannot convert to an integer throws here,
                        // and the entry is dropped by the per-entry catch.
                        if (systemComponent != null && Convert.ToInt32(systemComponent) == 1)
                        {
                            continue;
                        }

                        var parentKeyName = subKey.GetValue("ParentKeyName")?.ToString();
                        // An entry with any ParentKeyName is treated as a child entry and left
                        // out.
                        if (!string.IsNullOrEmpty(parentKeyName))
                        {
                            continue; // Skip KB entries
                        }

                        var version = subKey.GetValue("DisplayVersion")?.ToString();
                        var key = $"{displayName}|{version}";

                        if (software.ContainsKey(key))
                        {
                            continue;
                        }

                        var softwareItem = new SoftwareInventoryDto
                        {
                            Name = displayName,
                            Version = version,
                            Publisher = subKey.GetValue("Publisher")?.ToString(),
                            InstallLocation = subKey.GetValue("InstallLocation")?.ToString(),
                            CollectedAt = DateTime.UtcNow
                        };

                        // Parse install date
                        var installDateStr = subKey.GetValue("InstallDate")?.ToString();
                        // Only exactly eight-character values are tried; other lengths or
                        // unparseable text leave InstallDate unset.
                        if (!string.IsNullOrEmpty(installDateStr) && installDateStr.Length == 8)
                        {
                            if (DateTime.TryParseExact(installDateStr, "yyyyMMdd", null,
                                System.Globalization.DateTimeStyles.None, out var installDate))
                            {
                                softwareItem.InstallDate = installDate;
                            }
                        }

                        // Parse estimated size (in KB, convert to bytes)
                        var estimatedSize = subKey.GetValue("EstimatedSize");
                        if (estimatedSize != null)
                        {
                            // Registry size is in kilobytes, so 2048 becomes 2,097,152 bytes.
                            softwareItem.EstimatedSizeBytes = Convert.ToInt64(estimatedSize) * 1024;
                        }

                        software[key] = softwareItem;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to read registry subkey {SubKey}", subKeyName);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read registry path {Path}", basePath);
            }
        }
    }

    /// <summary>
    /// Both paths are opened under HKEY_LOCAL_MACHINE; the second holds the 32-bit application view
    /// on 64-bit Windows.
    /// </summary>
    private static readonly string[] RegistryPaths = new[]
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    };

    private void CollectFromWmi(Dictionary<string, SoftwareInventoryDto> software)
    {
        try
        {
            // Only the five listed properties are requested, and the loop reads only those.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, Version, Vendor, InstallDate, InstallLocation FROM Win32_Product");

            foreach (var obj in searcher.Get())
            {
                var name = obj["Name"]?.ToString();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var version = obj["Version"]?.ToString();
                var key = $"{name}|{version}";

                // WMI entries never replace registry entries with the same key.
                if (software.ContainsKey(key))
                {
                    continue;
                }

                var softwareItem = new SoftwareInventoryDto
                {
                    Name = name,
                    Version = version,
                    Publisher = obj["Vendor"]?.ToString(),
                    InstallLocation = obj["InstallLocation"]?.ToString(),
                    CollectedAt = DateTime.UtcNow
                };

                var installDateStr = obj["InstallDate"]?.ToString();
                // Longer values are cut to their first eight characters before parsing; shorter
                // ones are ignored.
                if (!string.IsNullOrEmpty(installDateStr) && installDateStr.Length >= 8)
                {
                    if (DateTime.TryParseExact(installDateStr[..8], "yyyyMMdd", null,
                        System.Globalization.DateTimeStyles.None, out var installDate))
                    {
                        softwareItem.InstallDate = installDate;
                    }
                }

                software[key] = softwareItem;
            }
        }
        catch (Exception ex)
        {
            // A WMI failure drops only the WMI additions; registry results already in the
            // dictionary are kept.
            _logger.LogWarning(ex, "Failed to collect software from WMI");
        }
    }
}
