namespace Alvofen.App.Services.Api;

/// <summary>
/// The server answered with a status outside 2xx. ServerMessage is the "message" of its JSON body,
/// or null when the body carries none.
/// </summary>
public sealed class ApiException : Exception
{
    public int StatusCode { get; }
    public string? ServerMessage { get; }

    public ApiException(int statusCode, string? serverMessage)
        : base(serverMessage is { Length: > 0 }
            ? $"{serverMessage} (HTTP {statusCode})"
            : $"The server answered HTTP {statusCode}.")
    {
        StatusCode = statusCode;
        ServerMessage = serverMessage;
    }
}
