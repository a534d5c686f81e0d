// Stand-in for the Windows registry (Microsoft.Win32.Registry), built only off Windows. HKEY_LOCAL_MACHINE
// holds the keys of a JSON file named by the environment variable REGISTRY_STANDIN_FILE, each key
// path with its values: {"SOFTWARE\\...\\Uninstall\\App1": {"DisplayName": "...", "EstimatedSize": 2048}}.
// A key exists when it or a key below it is in the file.

using System.Text.Json;

namespace Microsoft.Win32;

/// <summary>
/// The registry's root keys.
/// </summary>
public static class Registry
{
    /// <summary>
    /// Gets HKEY_LOCAL_MACHINE, read from the stand-in file.
    /// </summary>
    public static RegistryKey LocalMachine
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("REGISTRY_STANDIN_FILE")
                ?? throw new InvalidOperationException("REGISTRY_STANDIN_FILE names no file of registry keys");
            var keys = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(path))!;
            return new RegistryKey(string.Empty, keys.ToDictionary(k => k.Key, k => k.Value, StringComparer.OrdinalIgnoreCase));
        }
    }
}

/// <summary>
/// One registry key.
/// </summary>
public sealed class RegistryKey : IDisposable
{
    private readonly string _path;
    private readonly Dictionary<string, Dictionary<string, JsonElement>> _keys;

    internal RegistryKey(string path, Dictionary<string, Dictionary<string, JsonElement>> keys)
    {
        _path = path;
        _keys = keys;
    }

    /// <summary>
    /// Opens a key below this one.
    /// </summary>
    /// <param name="name">The key's path below this one, parts separated by backslashes.</param>
    /// <returns>The key, or null when there is none.</returns>
    public RegistryKey? OpenSubKey(string name)
    {
        var path = _path.Length == 0 ? name : $"{_path}\\{name}";
        return _keys.Keys.Any(key => key.Equals(path, StringComparison.OrdinalIgnoreCase)
                || key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
            ? new RegistryKey(path, _keys)
            : null;
    }

    /// <summary>
    /// Gets the names of the keys directly below this one.
    /// </summary>
    /// <returns>The names.</returns>
    public string[] GetSubKeyNames() => _keys.Keys
        .Where(key => key.StartsWith(_path + "\\", StringComparison.OrdinalIgnoreCase))
        .Select(key => key[(_path.Length + 1)..].Split('\\')[0])
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Gets one of this key's values: a string, or an integer (int, or long when it does not fit).
    /// </summary>
    /// <param name="name">The value name.</param>
    /// <returns>The value, or null when the key has no such value.</returns>
    public object? GetValue(string name)
    {
        var value = _keys.GetValueOrDefault(_path)?
            .FirstOrDefault(v => v.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value ?? default;
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt32(out var number) ? number : (object)value.GetInt64(),
            JsonValueKind.String => value.GetString(),
            _ => null
        };
    }

    /// <summary>
    /// Nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}
