/*
 * Asks the release service for the latest Windows x64 desktop build and sorts the answer into an
 * UpdateStatus by comparing it with VersionInfo.Current through CompareVersions. Any network, HTTP
 * or JSON problem collapses to Unavailable. WindowsLiveSmokeTest runs end to end against a live
 * server: it signs in, registers a device, opens a session, heartbeats, checks the device list,
 * round-trips tokens through SecretStore, starts and stops the runtime, revokes the device and
 * expects the next heartbeat to be refused. It tracks a stage name so that its single log line
 * says where it failed, and returns 0 or 99.
 */
using System.Reflection;

namespace CyroVio;

internal sealed class UpdateChecker
{
    private readonly string _baseUrl;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public UpdateChecker(string baseUrl)
    {
        // Trailing slashes are stripped so the fixed path below joins with exactly one slash.
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        try
        {
            var url = _baseUrl + "/api/desktop/releases/latest?platform=Windows&architecture=x64";
            using var response = await _http.GetAsync(url, ct);
            // Any non-2xx status is reported as Unavailable without reading the body.
            if (!response.IsSuccessStatusCode)
            {
                return new UpdateCheckResult(UpdateStatus.Unavailable);
            }

            using var document = System.Text.Json.JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(ct));
            var root = document.RootElement;
            // Read without a kind check: a JSON null yields null, while a number or object makes
            // GetString throw, which the outer catch reports as Unavailable.
            var latest = root.TryGetProperty("latest_version", out var version)
                ? version.GetString() : null;
            // Only a literal JSON true counts. A missing field, false, or the string "true" all
            // leave available false.
            var available = root.TryGetProperty("available", out var availableValue)
                && availableValue.ValueKind == System.Text.Json.JsonValueKind.True;
            var downloadUrl = root.TryGetProperty("download_url", out var download)
                && download.ValueKind == System.Text.Json.JsonValueKind.String
                    ? download.GetString() : null;
            var channel = root.TryGetProperty("channel", out var channelValue)
                && channelValue.ValueKind == System.Text.Json.JsonValueKind.String
                    ? channelValue.GetString() : null;
            var signed = root.TryGetProperty("signed", out var signedValue)
                && signedValue.ValueKind == System.Text.Json.JsonValueKind.True;
            var sha256 = root.TryGetProperty("sha256", out var hash)
                && hash.ValueKind == System.Text.Json.JsonValueKind.String
                    ? hash.GetString() : null;
            var minimumVersion = root.TryGetProperty("minimum_supported_version", out var minimum)
                && minimum.ValueKind == System.Text.Json.JsonValueKind.String
                    ? minimum.GetString() : null;
            var rollbackVersion = root.TryGetProperty("rollback_version", out var rollback)
                && rollback.ValueKind == System.Text.Json.JsonValueKind.String
                    ? rollback.GetString() : null;

            // Without a usable latest version nothing can be compared, so the result is
            // Unavailable but still carries the metadata that was read.
            if (string.IsNullOrWhiteSpace(latest))
            {
                return new UpdateCheckResult(
                    UpdateStatus.Unavailable,
                    ReleaseChannel: channel,
                    Signed: signed,
                    Sha256: sha256,
                    MinimumSupportedVersion: minimumVersion,
                    RollbackVersion: rollbackVersion);
            }
            // Exact equality catches identical tags, and otherwise the numeric comparison decides.
            // For example, current "0.3.1-dev" against latest "0.3.1" parses both to [0,3,1],
            // compares as 0 and reports UpToDate.
            if (VersionInfo.Current == latest
                || CompareVersions(VersionInfo.Current, latest) >= 0)
            {
                return new UpdateCheckResult(
                    UpdateStatus.UpToDate,
                    latest,
                    downloadUrl,
                    channel,
                    signed,
                    sha256,
                    minimumVersion,
                    rollbackVersion);
            }
            // Reached only when latest is newer. Without available being true and a non-blank URL,
            // the version is reported but no download is offered.
            if (!available || string.IsNullOrWhiteSpace(downloadUrl))
            {
                return new UpdateCheckResult(
                    UpdateStatus.NoWindowsDownload,
                    latest,
                    ReleaseChannel: channel,
                    Signed: signed,
                    Sha256: sha256,
                    MinimumSupportedVersion: minimumVersion,
                    RollbackVersion: rollbackVersion);
            }
            return new UpdateCheckResult(
                UpdateStatus.UpdateAvailable,
                latest,
                downloadUrl,
                channel,
                signed,
                sha256,
                minimumVersion,
                rollbackVersion);
        }
        catch
        {
            // Catches everything, including cancellation through ct, so callers only ever receive
            // a result and never an exception.
            return new UpdateCheckResult(UpdateStatus.Unavailable);
        }
    }

    /// <summary>
    /// Compares part by part, padding the shorter list with zeros, and returns 1, -1 or 0. "1.2"
    /// against "1.2.0" gives 0, and "1.10" against "1.9" gives 1 because parts compare as integers,
    /// not as text.
    /// </summary>
    internal static int CompareVersions(string current, string latest)
    {
        var currentParts = ParseVersion(current);
        var latestParts = ParseVersion(latest);
        var length = Math.Max(currentParts.Length, latestParts.Length);
        for (var index = 0; index < length; index += 1)
        {
            var currentPart = index < currentParts.Length ? currentParts[index] : 0;
            var latestPart = index < latestParts.Length ? latestParts[index] : 0;
            if (currentPart != latestPart)
            {
                return currentPart > latestPart ? 1 : -1;
            }
        }
        return 0;
    }

    private static int[] ParseVersion(string value)
    {
        // Drops any pre-release or build suffix before splitting, and any part that is not an
        // integer becomes 0. For example, "2.x.5-rc+7" gives [2,0,5], so "1.0-beta" equals "1.0".
        return value.Split('-', '+')[0]
            .Split('.')
            .Select(part => int.TryParse(part, out var parsed) ? parsed : 0)
            .ToArray();
    }
}

internal static class VersionInfo
{
    public const string FallbackVersion = "0.3.1-dev";

    /// <summary>
    /// Takes the informational version minus any "+" build metadata, so "0.3.1-dev+abc" becomes
    /// "0.3.1-dev". The fallback applies only when the attribute is missing.
    /// </summary>
    public static string Current =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
        ?? FallbackVersion;
}

internal static class WindowsLiveSmokeTest
{
    private static readonly string LogPath =
        Path.Combine(Path.GetTempPath(), "cyberia-live-smoke-test.log");

    public static async Task<int> RunAsync()
    {
        // These reads sit before the try, so a missing variable throws out of RunAsync instead of
        // producing the log line and exit code 99.
        var baseUrl = RequiredEnv("CYBERIA_BASE_URL");
        var email = RequiredEnv("CYBERIA_SMOKE_EMAIL");
        var password = RequiredEnv("CYBERIA_SMOKE_PASSWORD");
        var deviceName = Environment.GetEnvironmentVariable("CYBERIA_SMOKE_DEVICE_NAME")
                         ?? "Windows Live Smoke";
        var stage = "start";
        try
        {
            var api = new CyberiaApiClient(baseUrl);
            var system = SystemInfoCollector.Collect();

            stage = "sign-in";
            var signIn = await api.SignInAsync(email, password, CancellationToken.None);
            stage = "device-register";
            var registration = await api.RegisterDeviceAsync(
                deviceName,
                system,
                signIn.AccessToken,
                CancellationToken.None);
            var session = await api.StartDeviceSessionAsync(
                registration.DeviceId,
                signIn.AccessToken,
                CancellationToken.None);
            // Not started before the first heartbeat, so its telemetry reports "stopped" with a
            // null process id.
            var runtime = new SellerRuntimeController();

            stage = "heartbeat";
            await api.HeartbeatAsync(
                session.DeviceToken,
                true,
                1,
                "online",
                system,
                runtime.Telemetry(system.ActiveRamBytes),
                CancellationToken.None);
            var devices = await api.GetDevicesAsync(
                signIn.AccessToken,
                CancellationToken.None);
            stage = "device-visibility";
            var visible = devices.FirstOrDefault(d =>
                d.DeviceId == registration.DeviceId)
                ?? throw new InvalidOperationException(
                    "Registered device was not visible in GET /v1/devices");
            // The device must appear by id and also report exactly this build's version string.
            if (visible.SoftwareVersion != VersionInfo.Current)
            {
                throw new InvalidOperationException(
                    "Device software version mismatch: "
                    + visible.SoftwareVersion);
            }

            var store = SecretStore.Load();
            stage = "dpapi-persistence";
            store.Set("smoke_access_token", signIn.AccessToken);
            store.Set("smoke_device_token", session.DeviceToken);
            // Values are written through one SecretStore and compared through a second Load;
            // afterwards both entries are set back to null.
            var reloaded = SecretStore.Load();
            if (reloaded.Get("smoke_access_token") != signIn.AccessToken
                || reloaded.Get("smoke_device_token") != session.DeviceToken)
            {
                throw new InvalidOperationException(
                    "DPAPI session persistence failed");
            }
            store.Set("smoke_access_token", null);
            store.Set("smoke_device_token", null);

            if (!runtime.Start(baseUrl, session.DeviceToken, 1))
            {
                throw new InvalidOperationException(
                    runtime.LastError ?? "Seller runtime failed to start");
            }
            if (runtime.State != SellerRuntimeState.Running
                || runtime.ProcessId is null)
            {
                throw new InvalidOperationException(
                    "Seller runtime did not enter running state");
            }
            runtime.Stop();
            stage = "runtime-stop";
            // Stop is synchronous, so State can be checked straight after it. The later
            // post-revoke heartbeat therefore reports "stopped" telemetry.
            if (runtime.State != SellerRuntimeState.Stopped)
            {
                throw new InvalidOperationException(
                    "Seller runtime did not stop");
            }

            await api.RevokeDeviceAsync(
                registration.DeviceId,
                signIn.AccessToken,
                CancellationToken.None);
            // The label is set after RevokeDeviceAsync returns, so a failure inside that call is
            // logged under runtime-stop.
            stage = "revoke";
            var postRevokeAccepted = true;
            // Only a CyberiaApiException with status 401 counts as rejection. A successful
            // heartbeat fails the run, and any other error goes to the outer catch with exit code
            // 99.
            try
            {
                await api.HeartbeatAsync(
                    session.DeviceToken,
                    true,
                    1,
                    "online",
                    system,
                    runtime.Telemetry(system.ActiveRamBytes),
                    CancellationToken.None);
            }
            catch (CyberiaApiException exception) when (exception.StatusCode == 401)
            {
                postRevokeAccepted = false;
            }
            if (postRevokeAccepted)
            {
                throw new InvalidOperationException(
                    "Revoked device token was still accepted");
            }

            stage = "complete";
            // revoke_rejected_heartbeat is written as a constant because reaching this line
            // already proves it.
            File.WriteAllText(
                LogPath,
                $"live smoke ok: device_id={registration.DeviceId}; platform=Windows; "
                    + $"architecture={system.Architecture}; version={VersionInfo.Current}; "
                    + "revoke_rejected_heartbeat=true");
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(
                LogPath,
                $"live smoke failed at {stage}: {ex.GetType().Name}: {ex.Message}");
            return 99;
        }
    }

    private static string RequiredEnv(string name)
    {
        return Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException($"{name} is not configured");
    }
}
