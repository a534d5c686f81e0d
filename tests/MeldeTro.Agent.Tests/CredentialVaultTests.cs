using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using MeldeTro.Agent.Core.Credentials;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.SDK.Credentials;
using Microsoft.Extensions.Logging.Abstractions;
using KeyExchangeRequest = MeldeTro.Agent.Core.Credentials.KeyExchangeRequest;

namespace MeldeTro.Agent.Tests;

public class CredentialVaultTests
{
    [Fact]
    public void KeyExchangeThenTokenRequest_TokenCarriesApiKey_AndForgeriesAreRefused()
    {
        using var stored = new StoredCredentialsScope();
        using var vault = new CredentialVault(NullLogger<CredentialVault>.Instance,
            new NamedPipeIpcServer(NullLogger<NamedPipeIpcServer>.Instance, new ProcessIdentityValidator()));
        vault.Initialize("http://server.test", "api-key-1", Guid.NewGuid());
        vault.RegisterExtension("ext.a", Environment.ProcessId);

        var exchange = vault.HandleKeyExchange(new KeyExchangeRequest("ext.a", Environment.ProcessId, "1.0"));
        var key = ProtectedData.Unprotect(exchange.EncryptedKey, null, DataProtectionScope.LocalMachine);
        var response = vault.RequestToken("ext.a", new CredentialRequest { Nonce = "nonce-1", Scope = "credentials:read" });

        var blob = response.EncryptedToken;
        var plaintext = new byte[blob.Length - 28];
        using (var aes = new AesGcm(key, 16))
        {
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plaintext);
        }
        var token = JsonSerializer.Deserialize<ExtensionToken>(plaintext)!;
        Assert.Equal("api-key-1", token.ApiKey);
        Assert.Equal(response.TokenId, token.TokenId);
        Assert.Equal("http://server.test", exchange.ServerUrl);

        Assert.Throws<SecurityException>(() =>
            vault.HandleKeyExchange(new KeyExchangeRequest("ext.a", Environment.ProcessId + 1, "1.0")));
        Assert.Throws<ArgumentException>(() => vault.HandleKeyExchange(new KeyExchangeRequest("", Environment.ProcessId, "1.0")));
        Assert.Throws<SecurityException>(() =>
            vault.HandleKeyExchange(new KeyExchangeRequest("ext.b", Environment.ProcessId, "1.0")));
        Assert.Throws<SecurityException>(() =>
            vault.RequestToken("ext.a", new CredentialRequest { Nonce = "nonce-1", Scope = "credentials:read" }));
    }
}
