// Stand-in for WMI (System.Management), built only off Windows. It answers the WQL the inventory
// collectors send, "SELECT <properties> FROM <class> [WHERE ...]" with =, IS NULL, IS NOT NULL,
// AND and OR, from a JSON file of class instances named by the environment variable
// WMI_STANDIN_FILE: {"Win32_Processor": [{"Name": "...", "NumberOfCores": 4}], ...}.

using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

/// <summary>
/// Runs one WQL query against the instances in the stand-in file.
/// </summary>
public sealed class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex Select = new(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex Condition = new(@"^\s*(?<property>\w+)\s*(?:(?<isNull>IS\s+(?<not>NOT\s+)?NULL)|=\s*(?<value>.+?))\s*$",
        RegexOptions.IgnoreCase);

    private readonly string _query;

    /// <summary>
    /// Creates a searcher for the query; it runs on <see cref="Get"/>.
    /// </summary>
    /// <param name="queryString">The WQL query.</param>
    public ManagementObjectSearcher(string queryString) => _query = queryString;

    /// <summary>
    /// Runs the query.
    /// </summary>
    /// <returns>The instances of the class that match the WHERE clause, with the selected properties.</returns>
    public ManagementObjectCollection Get()
    {
        var match = Select.Match(_query);
        if (!match.Success)
        {
            throw new ArgumentException($"Unsupported query: {_query}");
        }

        var path = Environment.GetEnvironmentVariable("WMI_STANDIN_FILE")
            ?? throw new InvalidOperationException("WMI_STANDIN_FILE names no file of WMI instances");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var selected = match.Groups["properties"].Value.Split(',', StringSplitOptions.TrimEntries);
        var where = match.Groups["where"].Success ? match.Groups["where"].Value : null;
        var instances = new List<ManagementBaseObject>();
        foreach (var classProperty in document.RootElement.EnumerateObject())
        {
            if (!classProperty.Name.Equals(match.Groups["class"].Value, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var instance in classProperty.Value.EnumerateArray())
            {
                var properties = instance.EnumerateObject()
                    .ToDictionary(p => p.Name, p => ToValue(p.Value), StringComparer.OrdinalIgnoreCase);
                if (where == null || Matches(where, properties))
                {
                    instances.Add(new ManagementBaseObject(selected is ["*"]
                        ? properties
                        : selected.ToDictionary(name => name, name => properties.GetValueOrDefault(name), StringComparer.OrdinalIgnoreCase)));
                }
            }
        }
        return new ManagementObjectCollection(instances);
    }

    /// <summary>
    /// Nothing to release.
    /// </summary>
    public void Dispose()
    {
    }

    private static bool Matches(string where, Dictionary<string, object?> properties) =>
        Regex.Split(where, @"\s+OR\s+", RegexOptions.IgnoreCase).Any(alternative =>
            Regex.Split(alternative, @"\s+AND\s+", RegexOptions.IgnoreCase).All(condition =>
            {
                var match = Condition.Match(condition);
                if (!match.Success)
                {
                    throw new ArgumentException($"Unsupported condition: {condition}");
                }

                var value = properties.GetValueOrDefault(match.Groups["property"].Value);
                if (match.Groups["isNull"].Success)
                {
                    return (value == null) != match.Groups["not"].Success;
                }

                var literal = match.Groups["value"].Value.Trim('\'', '"');
                return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), literal, StringComparison.OrdinalIgnoreCase);
            }));

    private static object? ToValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => value.EnumerateArray().Select(item => item.ToString()).ToArray(),
        JsonValueKind.Number => value.GetInt64(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => value.GetString(),
        _ => null
    };
}

/// <summary>
/// The instances a query returned.
/// </summary>
public sealed class ManagementObjectCollection : ReadOnlyCollection<ManagementBaseObject>
{
    /// <summary>
    /// Wraps the instances.
    /// </summary>
    /// <param name="instances">The instances.</param>
    public ManagementObjectCollection(IList<ManagementBaseObject> instances) : base(instances)
    {
    }
}

/// <summary>
/// One instance with the properties its query selected.
/// </summary>
public class ManagementBaseObject
{
    private readonly Dictionary<string, object?> _properties;

    /// <summary>
    /// Creates the instance from its properties.
    /// </summary>
    /// <param name="properties">The selected properties; a property the instance lacks is null.</param>
    public ManagementBaseObject(Dictionary<string, object?> properties) => _properties = properties;

    /// <summary>
    /// Gets a selected property's value; a property the query did not select throws.
    /// </summary>
    /// <param name="propertyName">The property name.</param>
    public object? this[string propertyName] => _properties[propertyName];
}

/// <summary>
/// Converts CIM datetime strings.
/// </summary>
public static class ManagementDateTimeConverter
{
    /// <summary>
    /// Converts a CIM datetime ("yyyyMMddHHmmss.ffffff" and the UTC offset in minutes, e.g.
    /// "20240115000000.000000+000") to local time.
    /// </summary>
    /// <param name="dmtfDate">The CIM datetime.</param>
    /// <returns>The time in this machine's time zone.</returns>
    public static DateTime ToDateTime(string dmtfDate)
    {
        var time = DateTime.ParseExact(dmtfDate[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        var offset = TimeSpan.FromMinutes(int.Parse(dmtfDate[21..], CultureInfo.InvariantCulture));
        return new DateTimeOffset(time, offset).LocalDateTime;
    }
}
