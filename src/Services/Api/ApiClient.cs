using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Alvofen.App.Services.Api;

/// <summary>
/// Every call to the archive server goes through this one HttpClient. The host is read from the
/// stored domain on each request, so a new sign-in takes effect at once.
/// </summary>
public static class ApiClient
{
    /// <summary>
    /// A single client is shared by every call. The host and token are set on each request, not on
    /// the client, so one client can serve any stored domain.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// https://DOMAIN, except plain http for a server on this machine (localhost or 127.0.0.1,
    /// any port).
    /// </summary>
    private static Uri BaseUri()
    {
        var domain = CredentialService.GetPassword("WhatsDocs Archive", "domain") ?? "";
        // This cuts off the port and any path, so "localhost:8000/api" gives "localhost". Only the
        // bare host decides the scheme.
        var host = domain.Split('/', ':')[0];
        var local = host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1";
        return new Uri((local ? "http://" : "https://") + domain + "/");
    }

    private static HttpRequestMessage NewRequest(HttpMethod method, string pathOrUrl)
    {
        // The scheme check is needed because, outside Windows, a path such as
        // "/private/files/a.pdf" also parses as an absolute file: URI. Only an http(s) URL is used
        // as given; anything else resolves against the stored domain.
        var uri = Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http")
            ? absolute
            : new Uri(BaseUri(), pathOrUrl);
        var request = new HttpRequestMessage(method, uri);
        var token = CredentialService.GetPassword("WhatsDocs Archive", "auth_token");
        if (!string.IsNullOrEmpty(token))
        {
            // The stored token is sent unchanged as the whole header value, scheme included.
            // Adding it without validation keeps the header parser from rejecting or reshaping it.
            request.Headers.TryAddWithoutValidation("Authorization", token);
        }
        return request;
    }

    public static Task<JsonElement> GetAsync(string path, Dictionary<string, string>? query = null)
    {
        if (query is { Count: > 0 })
        {
            // Keys and values are escaped, and "&" is used when the path already has a query. For
            // example, {q: "a b"} on "/r" gives "/r?q=a%20b".
            path += (path.Contains('?') ? "&" : "?") + string.Join("&",
                query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }
        return SendAsync(NewRequest(HttpMethod.Get, path), CancellationToken.None);
    }

    public static Task<JsonElement> PostAsync(string path, object body)
    {
        return SendAsync(NewJsonPost(path, body), CancellationToken.None);
    }

    /// <summary>
    /// Like PostAsync, but gives up after timeoutSeconds with a TaskCanceledException.
    /// </summary>
    public static async Task<JsonElement> PostJsonAsync(string path, object body, int timeoutSeconds)
    {
        // The timeout covers sending and reading the body. The source is disposed only after both
        // finish.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        return await SendAsync(NewJsonPost(path, body), cts.Token);
    }

    private static HttpRequestMessage NewJsonPost(string path, object body)
    {
        var request = NewRequest(HttpMethod.Post, path);
        // Serializing by the runtime type keeps every property of an anonymous or derived body,
        // not just those of object.
        request.Content = JsonContent.Create(body, body.GetType());
        return request;
    }

    public static async Task<byte[]> GetBytesAsync(string url, CancellationToken token)
    {
        using var request = NewRequest(HttpMethod.Get, url);
        using var response = await Http.SendAsync(request, token);
        await ThrowIfFailedAsync(response, token);
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    private static async Task<JsonElement> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        using (request)
        using (var response = await Http.SendAsync(request, token))
        {
            await ThrowIfFailedAsync(response, token);
            var text = await response.Content.ReadAsStringAsync(token);
            // An empty body (for example a 204) parses as an empty object instead of throwing.
            using var doc = JsonDocument.Parse(text.Length > 0 ? text : "{}");
            // The clone outlives the disposed document; the original element would be unusable
            // once doc is disposed.
            return doc.RootElement.Clone();
        }
    }

    private static async Task ThrowIfFailedAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode) return;
        string? message = null;
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            if (doc.RootElement.GetPropertyOrNull("message") is { ValueKind: JsonValueKind.String } m)
            {
                message = m.GetString();
            }
        }
        catch (JsonException)
        {
            // A body that isn't JSON carries no message.
        }
        // This is thrown for every non-success status. The message is null when the body had no
        // string "message".
        throw new ApiException((int)response.StatusCode, message);
    }
}
