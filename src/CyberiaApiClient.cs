using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace CyroVio;

internal sealed record SignInResult(string AccessToken);

internal sealed record DeviceRegistration(string DeviceId);

internal sealed record DeviceSession(string DeviceToken);

internal sealed record DeviceSummary(string DeviceId, string? SoftwareVersion);

/// <summary>
/// An error answer from the service; Message is the server's error text.
/// </summary>
internal sealed class CyberiaApiException : Exception
{
    public CyberiaApiException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

/// <summary>
/// The Cyberia service over HTTP: JSON in snake_case, the token as a bearer in Authorization.
/// </summary>
internal sealed class CyberiaApiClient
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public CyberiaApiClient(string baseUrl)
    {
        BaseUrl = baseUrl.TrimEnd('/');
    }

    public string BaseUrl { get; }

    public Task<SignInResult> SignInAsync(string email, string password, CancellationToken ct)
    {
        return SendAsync<SignInResult>(HttpMethod.Post, "/v1/auth/sign-in", null, new { email, password }, ct);
    }

    public Task<DeviceRegistration> RegisterDeviceAsync(string name, SystemInfo system, string accessToken, CancellationToken ct)
    {
        return SendAsync<DeviceRegistration>(HttpMethod.Post, "/v1/devices", accessToken, new
        {
            name,
            platform = "Windows",
            architecture = system.Architecture,
            os_version = system.OsVersion,
            cpu_model = system.CpuModel,
            ram_bytes = system.RamBytes,
            gpu = system.Gpu,
            software_version = VersionInfo.Current
        }, ct);
    }

    public Task<DeviceSession> StartDeviceSessionAsync(string deviceId, string accessToken, CancellationToken ct)
    {
        return SendAsync<DeviceSession>(HttpMethod.Post, $"/v1/devices/{Uri.EscapeDataString(deviceId)}/sessions", accessToken, null, ct);
    }

    public Task HeartbeatAsync(string deviceToken, bool available, int slots, string status, SystemInfo system,
        SellerRuntimeTelemetry runtime, CancellationToken ct)
    {
        return SendAsync<JsonElement>(HttpMethod.Post, "/v1/devices/heartbeat", deviceToken,
            new { available, slots, status, system, runtime }, ct);
    }

    public Task<List<DeviceSummary>> GetDevicesAsync(string accessToken, CancellationToken ct)
    {
        return SendAsync<List<DeviceSummary>>(HttpMethod.Get, "/v1/devices", accessToken, null, ct);
    }

    public Task RevokeDeviceAsync(string deviceId, string accessToken, CancellationToken ct)
    {
        return SendAsync<JsonElement>(HttpMethod.Delete, $"/v1/devices/{Uri.EscapeDataString(deviceId)}", accessToken, null, ct);
    }

    /// <summary>
    /// A status outside 2xx throws CyberiaApiException with the server's "error" text, or the reason
    /// phrase when the body has none; an empty success body reads as the default value.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? token, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        }
        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            try
            {
                using var document = JsonDocument.Parse(text);
                error = document.RootElement.TryGetProperty("error", out var value) ? value.GetString() : null;
            }
            catch (JsonException)
            {
            }
            throw new CyberiaApiException((int)response.StatusCode, error ?? response.ReasonPhrase ?? $"HTTP {(int)response.StatusCode}");
        }
        return string.IsNullOrWhiteSpace(text) ? default! : JsonSerializer.Deserialize<T>(text, Json)!;
    }
}
