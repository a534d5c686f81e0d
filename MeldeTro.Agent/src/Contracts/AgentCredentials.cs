namespace MeldeTro.Contracts.Auth;

/// <summary>
/// The identity the server issues to an agent at registration.
/// </summary>
public class AgentCredentials
{
    public Guid AgentId { get; set; }
    public string ApiKey { get; set; } = string.Empty;
}
