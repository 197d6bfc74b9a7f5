// Stand-in for the Cyberia service, which can't be had here: the server's contract that CyroVio
// calls, in memory. Accounts and releases come from data.json beside it, or from the file that
// --data names. Start: dotnet run --project stubs/CyberiaServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var data = JsonSerializer.Deserialize<StubData>(
    File.ReadAllText(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")), json)!;
var accessTokens = new ConcurrentDictionary<string, string>();
var deviceTokens = new ConcurrentDictionary<string, string>();
var devices = new ConcurrentDictionary<string, Device>();

app.MapPost("/v1/auth/sign-in", (SignInRequest request) =>
    data.Accounts.Any(a => a.Email == request.Email && a.Password == request.Password)
        ? Results.Ok(new { AccessToken = NewToken(accessTokens, request.Email) })
        : Error(401, "Invalid email or password"));

app.MapPost("/v1/devices", (HttpContext context, DeviceRequest request) =>
{
    if (Bearer(context, accessTokens) is not { } email)
    {
        return Error(401, "Authentication required");
    }
    var device = new Device(Guid.NewGuid().ToString("N"), email, request);
    devices[device.Id] = device;
    return Results.Ok(new { DeviceId = device.Id });
});

app.MapPost("/v1/devices/{id}/sessions", (HttpContext context, string id) =>
{
    if (Bearer(context, accessTokens) is not { } email)
    {
        return Error(401, "Authentication required");
    }
    return devices.TryGetValue(id, out var device) && device.Email == email && !device.Revoked
        ? Results.Ok(new { DeviceToken = NewToken(deviceTokens, id) })
        : Error(404, "Device not found");
});

app.MapPost("/v1/devices/heartbeat", (HttpContext context, HeartbeatRequest request) =>
{
    if (Bearer(context, deviceTokens) is not { } id || !devices.TryGetValue(id, out var device) || device.Revoked)
    {
        return Error(401, "Invalid device session");
    }
    device.Status = request.Status;
    device.LastHeartbeatAt = DateTime.UtcNow;
    return Results.Ok(new { });
});

app.MapGet("/v1/devices", (HttpContext context) =>
    Bearer(context, accessTokens) is { } email
        ? Results.Ok(devices.Values.Where(d => d.Email == email).Select(d => new
        {
            DeviceId = d.Id,
            d.Request.Name,
            d.Request.SoftwareVersion,
            Status = d.Revoked ? "revoked" : d.Status,
            d.LastHeartbeatAt
        }))
        : Error(401, "Authentication required"));

app.MapDelete("/v1/devices/{id}", (HttpContext context, string id) =>
{
    if (Bearer(context, accessTokens) is not { } email)
    {
        return Error(401, "Authentication required");
    }
    if (!devices.TryGetValue(id, out var device) || device.Email != email)
    {
        return Error(404, "Device not found");
    }
    device.Revoked = true;
    foreach (var token in deviceTokens.Where(t => t.Value == id).Select(t => t.Key).ToList())
    {
        deviceTokens.TryRemove(token, out _);
    }
    return Results.NoContent();
});

app.MapGet("/api/desktop/releases/latest", (HttpContext context, string? platform, string? architecture) =>
{
    var release = data.Releases.OrderByDescending(r => SortKey(r.Version)).FirstOrDefault();
    if (release is null)
    {
        return Error(404, "No release published");
    }
    var download = release.Downloads.FirstOrDefault(d =>
        string.Equals(d.Platform, platform, StringComparison.OrdinalIgnoreCase)
        && string.Equals(d.Architecture, architecture, StringComparison.OrdinalIgnoreCase));
    return Results.Ok(new
    {
        LatestVersion = release.Version,
        Available = download is not null,
        DownloadUrl = download?.Url.StartsWith('/') == true
            ? $"{context.Request.Scheme}://{context.Request.Host}{download.Url}" : download?.Url,
        release.Channel,
        release.Signed,
        release.Sha256,
        release.MinimumSupportedVersion,
        release.RollbackVersion
    });
});

app.MapGet("/console", () => Page("Cyberia Console"));
app.MapGet("/console/devices", () => Page("Cyberia Console: Devices"));
app.MapGet("/download", () => Page("Download CyroVio"));

app.Run();

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

static IResult Page(string title) => Results.Content($"<!doctype html><title>{title}</title><h1>{title}</h1>", "text/html");

static string NewToken(ConcurrentDictionary<string, string> tokens, string owner)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    tokens[token] = owner;
    return token;
}

static string? Bearer(HttpContext context, ConcurrentDictionary<string, string> tokens)
{
    var header = context.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal)
        && tokens.TryGetValue(header["Bearer ".Length..].Trim(), out var owner) ? owner : null;
}

// Numeric parts before any suffix, as the client compares them.
static Version SortKey(string version) =>
    new(string.Join('.', version.Split('-', '+')[0].Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).Concat([0, 0, 0, 0]).Take(4)));

record Account(string Email, string Password);
record Download(string Platform, string Architecture, string Url);
record Release(string Version, string? Channel, bool Signed, string? Sha256, string? MinimumSupportedVersion,
    string? RollbackVersion, List<Download> Downloads);
record StubData(List<Account> Accounts, List<Release> Releases);
record SignInRequest(string Email, string Password);
record DeviceRequest(string Name, string Platform, string Architecture, string OsVersion, string CpuModel,
    ulong RamBytes, string Gpu, string SoftwareVersion);
record HeartbeatRequest(bool Available, int Slots, string Status, JsonElement System, JsonElement Runtime);

class Device(string id, string email, DeviceRequest request)
{
    public string Id => id;
    public string Email => email;
    public DeviceRequest Request => request;
    public string Status { get; set; } = "registered";
    public DateTime? LastHeartbeatAt { get; set; }
    public bool Revoked { get; set; }
}
