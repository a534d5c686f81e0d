/*
 * Immutable records carry an API call's outcome, with or without data, and derive unauthorized and
 * connection-error flags from the optional HTTP status.
 */
using System.Net;

namespace MeldeTro.Agent.Http;

/// <summary>Результат вызова API без данных</summary>
public record ApiCallResult(bool Success, HttpStatusCode? StatusCode = null, string? ErrorMessage = null)
{
    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;
    /// <summary>
    /// Only a failure with a null status counts here; a failed call that carries status 500 does
    /// not.
    /// </summary>
    public bool IsConnectionError => !StatusCode.HasValue && !Success;
}

/// <summary>Результат вызова API с данными</summary>
public record ApiCallResult<T>(bool Success, T? Data, HttpStatusCode? StatusCode = null, string? ErrorMessage = null)
{
    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;
    public bool IsConnectionError => !StatusCode.HasValue && !Success;
}
