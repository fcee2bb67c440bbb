/*
 * Sends every account-server call through one private method that builds the URL from the
 * configured base, adds the bearer token and If-Match tag when given, and serializes bodies with
 * the shared JSON options. Failed answers become user-facing exceptions chosen by status code and
 * path, using the server's "error" text when there is one. AccountVaultRemote adapts the client to
 * the sync remote, reading the token from the session on each call and turning an empty stored
 * vault into null.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TenkaPass.Core.Serialization;
using TenkaPass.Core.Sync;

namespace TenkaPass.Core.Accounts;

/// <summary>Calls the TenkaPass account server. Failures the user should read come back as <see cref="TenkaPassException"/>s.</summary>
public sealed class AccountApiClient(HttpClient http, IAccountEndpointProvider endpoints)
{
    public Task<AuthResponse> RegisterAsync(RegisterRequest request, CancellationToken ct = default)
        => SendAsync<AuthResponse>(HttpMethod.Post, "api/accounts/register", null, request, ct);

    public Task<KdfLookup> GetKdfAsync(string email, CancellationToken ct = default)
        => SendAsync<KdfLookup>(HttpMethod.Get, "api/accounts/kdf?email=" + Uri.EscapeDataString(email), null, null, ct);

    public Task<AuthResponse> LoginAsync(string email, string verifier, CancellationToken ct = default)
        => SendAsync<AuthResponse>(HttpMethod.Post, "api/accounts/login", null, new { email, authVerifier = verifier }, ct);

    public Task<VaultDownload> GetVaultAsync(string token, CancellationToken ct = default)
        => SendAsync<VaultDownload>(HttpMethod.Get, "api/vault", token, null, ct);

    public Task<VaultInfo> PutVaultAsync(string token, string content, string? ifMatch, CancellationToken ct = default)
        => SendAsync<VaultInfo>(HttpMethod.Put, "api/vault", token, new StringContent(content, System.Text.Encoding.UTF8, "application/json"), ct, ifMatch);

    public Task<VaultInfo> ChangePasswordAsync(string token, ChangePasswordRequest request, CancellationToken ct = default)
        => SendAsync<VaultInfo>(HttpMethod.Post, "api/accounts/password", token, request, ct);

    public Task DeleteAccountAsync(string token, string verifier, CancellationToken ct = default)
        => SendAsync<object>(HttpMethod.Post, "api/accounts/delete", token, new { authVerifier = verifier }, ct);

    public Task LogoutAsync(string token, CancellationToken ct = default)
        => SendAsync<object>(HttpMethod.Post, "api/accounts/logout", token, null, ct);

    public Task ResendVerificationAsync(string token, CancellationToken ct = default)
        => SendAsync<object>(HttpMethod.Post, "api/accounts/verification", token, null, ct);

    public Task<BillingRedirect> CreateCheckoutAsync(string token, string interval, CancellationToken ct = default)
        => SendAsync<BillingRedirect>(HttpMethod.Post, "api/billing/checkout", token, new { interval }, ct);

    public Task<BillingRedirect> CreatePortalAsync(string token, CancellationToken ct = default)
        => SendAsync<BillingRedirect>(HttpMethod.Post, "api/billing/portal", token, null, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? token, object? body, CancellationToken ct, string? ifMatch = null)
    {
        var root = endpoints.BaseAddress.ToString().TrimEnd('/') + "/";
        using var request = new HttpRequestMessage(method, new Uri(new Uri(root), path));
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Added without validation, so the tag text is sent as given, quotes included.
        if (ifMatch is not null) request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
        // Prepared HttpContent passes through; any other body is serialized by its runtime type,
        // so anonymous objects keep their properties.
        request.Content = body as HttpContent ?? (body is null ? null : JsonContent.Create(body, body.GetType(), options: TenkaPassJson.Options));

        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var message = await ReadErrorAsync(response, ct);
            // A 401 on login means wrong credentials and anywhere else an expired token; a 409
            // counts as a taken email only on register; a 423 keeps the server's message.
            throw response.StatusCode switch
            {
                HttpStatusCode.Unauthorized when path == "api/accounts/login" => new InvalidCredentialsException(),
                HttpStatusCode.Unauthorized => new AccountSessionExpiredException(),
                HttpStatusCode.Conflict when path == "api/accounts/register" => new AccountExistsException(),
                HttpStatusCode.Locked => new AccountLockedException(message),
                _ => new TenkaPassException(message),
            };
        }
        // Calls typed as object read no body and return null.
        if (typeof(T) == typeof(object)) return default!;
        return await response.Content.ReadFromJsonAsync<T>(TenkaPassJson.Options, ct)
            ?? throw new TenkaPassException("The TenkaPass server sent an empty answer.");
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Uses a non-empty "error" string from a JSON body; otherwise the message falls back to
        // the status line, for example "The TenkaPass server answered 502 Bad Gateway."
        var text = await response.Content.ReadAsStringAsync(ct);
        try
        {
            using var json = JsonDocument.Parse(text);
            if (json.RootElement.TryGetProperty("error", out var error) && error.GetString() is { Length: > 0 } message)
                return message;
        }
        catch (JsonException)
        {
        }
        return $"The TenkaPass server answered {(int)response.StatusCode} {response.ReasonPhrase}.";
    }
}

/// <summary>The signed-in account's vault as the sync remote.</summary>
public sealed class AccountVaultRemote(AccountApiClient api, AccountSession session) : IVaultRemote
{
    public async Task<RemoteVault?> DownloadAsync(CancellationToken ct = default)
    {
        var download = await api.GetVaultAsync(Token(), ct);
        // Empty or whitespace content means the account holds no vault yet; a missing ETag becomes
        // "".
        return string.IsNullOrWhiteSpace(download.Content) ? null : new RemoteVault(download.Content, download.ETag ?? "");
    }

    public async Task<string> UploadAsync(string content, string? expectedETag, CancellationToken ct = default)
        => (await api.PutVaultAsync(Token(), content, expectedETag, ct)).ETag ?? "";

    /// <summary>
    /// Checked before every request, so an expired or cleared session fails without contacting the
    /// server.
    /// </summary>
    private string Token() => session.TryGetToken(out var token) ? token : throw new AccountSessionExpiredException();
}
