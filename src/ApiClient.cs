/*
 * Wraps the server's JSON API in one typed async method per call, and every call goes through
 * SendAsync. SendAsync builds the URL from BaseUrl and the path, attaches the Bearer token when
 * one is set, and turns the answer into a record or an exception. Token is shared mutable state: a
 * caller sets it after sign-in so later calls carry it. A 401 becomes UnauthorizedAccessException
 * and any other failed status becomes an ApiException carrying the body. UnlockAsync is the only
 * method that catches, turning every failure into an outcome value.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelriLio.Technician;

/// <summary>
/// The TelriLio server's API, used by every window. No WPF types here: the tests compile this
/// file on its own.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Web defaults read and write camelCase names case-insensitively, so the records in ApiModels
    /// match the server's JSON fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One HttpClient lives as long as this client and is reused for every request.
    /// </summary>
    private readonly HttpClient _http = new();

    public ApiClient(string baseUrl) => BaseUrl = baseUrl.TrimEnd('/');

    public string BaseUrl { get; }
    public string? Token { get; set; }
    public UserInfo? Me { get; set; }

    public Task<LoginResult> LoginAsync(string email, string password) =>
        SendAsync<LoginResult>(HttpMethod.Post, "/api/auth/login", new { email, password });

    public Task<LoginResult> VerifyMfaAsync(string mfaToken, string code) =>
        SendAsync<LoginResult>(HttpMethod.Post, "/api/auth/mfa", new { mfaToken, code });

    public Task<AccessStatus> AccessStatusAsync() =>
        SendAsync<AccessStatus>(HttpMethod.Get, "/api/access-password", null);

    public Task<AccessChangeResult> SetAccessPasswordAsync(string accountPassword, string accessPassword) =>
        SendAsync<AccessChangeResult>(HttpMethod.Post, "/api/access-password", new { accountPassword, accessPassword });

    public Task<AccessChangeResult> RemoveAccessPasswordAsync(string accountPassword) =>
        SendAsync<AccessChangeResult>(HttpMethod.Post, "/api/access-password/remove", new { accountPassword });

    /// <summary>Never throws: AccessUnlockDialog has no catch, so every failure is Error.</summary>
    public async Task<UnlockOutcome> UnlockAsync(string accessPassword)
    {
        try
        {
            // A reply with ok false means the server turned the password down. A 401, another
            // failed status, a network failure or unreadable JSON all throw and land in the catch
            // as Error.
            var r = await SendAsync<UnlockResult>(HttpMethod.Post, "/api/access-password/unlock", new { accessPassword });
            return r.Ok ? UnlockOutcome.Ok : UnlockOutcome.WrongPin;
        }
        catch { return UnlockOutcome.Error; }
    }

    public Task<SosConnectResult> SosConnectAsync(string code) =>
        SendAsync<SosConnectResult>(HttpMethod.Post, "/api/sos/connect", new { code });

    public Task<SosConnectResult> SosConnectStatusAsync(string code, string requestId) =>
        SendAsync<SosConnectResult>(HttpMethod.Post, "/api/sos/status", new { code, requestId });

    public Task<List<Device>> DevicesAsync() =>
        SendAsync<List<Device>>(HttpMethod.Get, "/api/devices", null);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        // Calls without a body, such as the GETs, send no content at all rather than an empty JSON
        // object.
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        // Before sign-in Token is null or empty, so the request goes out without an Authorization
        // header.
        if (!string.IsNullOrEmpty(Token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        using var response = await _http.SendAsync(request);
        // SosWindow and MainWindow read a 401 as an expired or rejected session.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Your session expired.");
        // This is checked after the 401 test, so an expired session never shows up as an
        // ApiException.
        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>
    /// Used only inside UnlockAsync, to read the ok flag from the unlock answer.
    /// </summary>
    private record UnlockResult(bool Ok);
}

/// <summary>A failed answer other than 401; Body is the server's text, shown to the technician.</summary>
public class ApiException(HttpStatusCode status, string body)
    : Exception($"The server answered {(int)status}: {body}")
{
    /// <summary>
    /// Keeps the raw response text so callers can show it or compare it without parsing the
    /// exception message.
    /// </summary>
    public string Body { get; } = body;
}
