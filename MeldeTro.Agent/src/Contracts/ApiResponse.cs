namespace MeldeTro.Contracts.Common;

/// <summary>
/// The server's envelope around an answer.
/// </summary>
public class ApiResponse<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
}
