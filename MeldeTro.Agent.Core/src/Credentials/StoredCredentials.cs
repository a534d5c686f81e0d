namespace MeldeTro.Agent.Core.Credentials;

/// <summary>
/// Учётные данные агента, хранящиеся в защищённом хранилище (Credential Manager / Keyring)
/// </summary>
internal record StoredCredentials
{
    /// <summary>URL сервера (ws:// или wss:// для SignalR)</summary>
    public string ServerUrl { get; init; } = string.Empty;

    /// <summary>API-ключ для аутентификации SignalR</summary>
    public string ApiKey { get; init; } = string.Empty;

    /// <summary>Идентификатор агента (выделенный сервером)</summary>
    public Guid AgentId { get; init; }
}
