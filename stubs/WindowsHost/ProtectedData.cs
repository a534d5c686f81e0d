// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), built only off Windows.
// Data is sealed with AES-GCM under one machine key file that every process of the machine
// shares, so what one process protects another unprotects; a foreign or altered blob throws.

namespace System.Security.Cryptography;

/// <summary>
/// Whose key protects the data. The stand-in has one machine key for both scopes.
/// </summary>
public enum DataProtectionScope
{
    /// <summary>The current user's key.</summary>
    CurrentUser,

    /// <summary>The machine's key.</summary>
    LocalMachine
}

/// <summary>
/// Protects and unprotects data with the machine key.
/// </summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly Lazy<byte[]> MachineKey = new(LoadOrCreateMachineKey);

    /// <summary>
    /// Seals data as nonce, tag, then ciphertext; the entropy, when given, must match on unprotect.
    /// </summary>
    /// <param name="userData">The data to protect.</param>
    /// <param name="optionalEntropy">Additional data bound to the blob, or null.</param>
    /// <param name="scope">The scope (one machine key serves both).</param>
    /// <returns>The protected blob.</returns>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(MachineKey.Value, TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    /// <summary>
    /// Opens a blob made by <see cref="Protect"/> on this machine.
    /// </summary>
    /// <param name="encryptedData">The protected blob.</param>
    /// <param name="optionalEntropy">The entropy given to Protect, or null.</param>
    /// <param name="scope">The scope (one machine key serves both).</param>
    /// <returns>The original data.</returns>
    /// <exception cref="CryptographicException">The blob is foreign, altered or too short.</exception>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not a protected blob.");
        }

        var plaintext = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(MachineKey.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plaintext, optionalEntropy);
        return plaintext;
    }

    private static byte[] LoadOrCreateMachineKey()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WindowsHost");
        var path = Path.Combine(dir, "dpapi-machine.key");
        Directory.CreateDirectory(dir);
        try
        {
            // CreateNew lets exactly one process write the key; the others read what it wrote.
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            var key = RandomNumberGenerator.GetBytes(32);
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            for (var attempt = 0; ; attempt++)
            {
                var key = File.ReadAllBytes(path);
                if (key.Length == 32 || attempt == 50)
                {
                    return key;
                }
                Thread.Sleep(20);
            }
        }
    }
}
