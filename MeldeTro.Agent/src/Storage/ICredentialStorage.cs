/*
 * Async contract to load, save and clear agent credentials; loading may return null.
 */
using MeldeTro.Contracts.Auth;

namespace MeldeTro.Agent.Storage;

public interface ICredentialStorage
{
    Task<AgentCredentials?> LoadCredentialsAsync();
    Task SaveCredentialsAsync(AgentCredentials credentials);
    Task ClearCredentialsAsync();
}
