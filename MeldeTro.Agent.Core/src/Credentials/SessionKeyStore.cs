namespace MeldeTro.Agent.Core.Credentials;

/// <summary>
/// Сессионный ключ шифрования, хранящийся в защищённом хранилище (Credential Manager / Keyring).
/// </summary>
internal record SessionKeyStore
{
    /// <summary>Текущий AES-256 ключ (32 байта)</summary>
    public byte[] CurrentKey { get; init; } = Array.Empty<byte>();

    /// <summary>Идентификатор сессии SignalR-соединения</summary>
    public string CurrentSessionId { get; init; } = string.Empty;

    /// <summary>Время создания текущего ключа</summary>
    public DateTime CurrentKeyCreatedAt { get; init; }

    /// <summary>Предыдущий AES-256 ключ (null если нет активной ротации)</summary>
    public byte[]? PreviousKey { get; init; }

    /// <summary>Идентификатор предыдущей сессии (null если нет активной ротации)</summary>
    public string? PreviousSessionId { get; init; }

    /// <summary>Время начала ротации</summary>
    public DateTime RotationStartedAt { get; init; }
}
