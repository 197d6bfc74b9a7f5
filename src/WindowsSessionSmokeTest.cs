/*
 * Checks that a device session survives a relaunch and is gone after sign-out, using four entry
 * points run as separate launches: RunFirstAsync, RunSecondAsync, RunSignOut, then
 * RunPostSignOutAsync. State passes between launches only through SecretStore. The first launch
 * saves the tokens and device id, the second reloads and uses them, sign-out clears the store, and
 * the last launch checks that the tokens are gone and that the server refuses an empty token. Each
 * launch overwrites one shared temp log line and returns 0 or its own code from 90 to 93.
 */
namespace CyroVio;

internal static class WindowsSessionSmokeTest
{
    private static readonly string LogPath =
        Path.Combine(Path.GetTempPath(), "cyberia-session-smoke-test.log");

    public static async Task<int> RunFirstAsync()
    {
        // Updated as each step begins so the catch can name the step that threw. Unlike the live
        // smoke test, missing variables are read inside the try and logged.
        var stage = "start";
        try
        {
            var baseUrl = RequiredEnv("CYBERIA_BASE_URL");
            var email = RequiredEnv("CYBERIA_SMOKE_EMAIL");
            var password = RequiredEnv("CYBERIA_SMOKE_PASSWORD");
            var deviceName = Environment.GetEnvironmentVariable("CYBERIA_SMOKE_DEVICE_NAME")
                             ?? "Windows Session Smoke";
            var api = new CyberiaApiClient(baseUrl);
            var system = SystemInfoCollector.Collect();

            stage = "sign-in";
            var signIn = await api.SignInAsync(email, password, CancellationToken.None);
            stage = "register";
            var registration = await api.RegisterDeviceAsync(
                deviceName, system, signIn.AccessToken, CancellationToken.None);
            stage = "session";
            var session = await api.StartDeviceSessionAsync(
                registration.DeviceId, signIn.AccessToken, CancellationToken.None);
            stage = "heartbeat";
            // Not started yet, so this heartbeat reports "stopped" telemetry.
            var firstRuntime = new SellerRuntimeController();
            await api.HeartbeatAsync(
                session.DeviceToken, true, 1, "online", system,
                firstRuntime.Telemetry(system.ActiveRamBytes), CancellationToken.None);
            stage = "runtime-start";
            if (!firstRuntime.Start(baseUrl, session.DeviceToken, 1))
            {
                throw new InvalidOperationException(
                    firstRuntime.LastError ?? "Runtime failed to start");
            }
            stage = "runtime-stop";
            // The runtime is stopped before anything is saved, so the second launch has to start
            // its own process.
            firstRuntime.Stop();

            // Reached only after every remote step succeeded; any earlier failure writes nothing
            // here.
            var store = SecretStore.Load();
            store.Set("access_token", signIn.AccessToken);
            store.Set("email", email);
            store.Set("device_id", registration.DeviceId);
            store.Set("device_token", session.DeviceToken);
            File.WriteAllText(LogPath, $"session first ok: device_id={registration.DeviceId}");
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(LogPath, $"session first failed at {stage}: {ex.GetType().Name}: {ex.Message}");
            return 90;
        }
    }

    public static async Task<int> RunSecondAsync()
    {
        var stage = "start";
        try
        {
            var baseUrl = RequiredEnv("CYBERIA_BASE_URL");
            var store = SecretStore.Load();
            var accessToken = store.Get("access_token");
            var deviceId = store.Get("device_id");
            var deviceToken = store.Get("device_token");
            // A blank or missing value for any of the three keys fails the run at stage start with
            // code 91.
            if (string.IsNullOrWhiteSpace(accessToken)
                || string.IsNullOrWhiteSpace(deviceId)
                || string.IsNullOrWhiteSpace(deviceToken))
            {
                throw new InvalidOperationException("Persisted session was not restored");
            }

            var api = new CyberiaApiClient(baseUrl);
            var system = SystemInfoCollector.Collect();
            stage = "heartbeat-after-relaunch";
            var runtime = new SellerRuntimeController();
            await api.HeartbeatAsync(
                deviceToken, true, 1, "online", system,
                runtime.Telemetry(system.ActiveRamBytes), CancellationToken.None);
            stage = "device-visibility";
            var devices = await api.GetDevicesAsync(accessToken, CancellationToken.None);
            if (!devices.Any(d => d.DeviceId == deviceId))
            {
                throw new InvalidOperationException("Persisted device not visible after relaunch");
            }
            stage = "runtime-start";
            if (!runtime.Start(baseUrl, deviceToken, 1))
            {
                throw new InvalidOperationException(
                    runtime.LastError ?? "Runtime failed to start after relaunch");
            }
            stage = "duplicate-runtime-prevention";
            // Counts every local process with that name, not only this controller's child, so a
            // runtime left running from another launch pushes the count above one. Stop runs
            // before the throw so the new child does not outlive the run.
            var runtimeProcesses =
                System.Diagnostics.Process.GetProcessesByName("cyberia-seller-runtime");
            if (runtimeProcesses.Length != 1)
            {
                runtime.Stop();
                throw new InvalidOperationException(
                    $"Expected one runtime process, found {runtimeProcesses.Length}");
            }
            stage = "runtime-stop";
            runtime.Stop();
            File.WriteAllText(LogPath, $"session second ok: device_id={deviceId}");
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(LogPath, $"session second failed at {stage}: {ex.GetType().Name}: {ex.Message}");
            return 91;
        }
    }

    public static int RunSignOut()
    {
        try
        {
            // A fresh controller holds no process, so Stop only sets its own state to Stopped and
            // ends no runtime started by an earlier launch.
            var controller = new SellerRuntimeController();
            controller.Stop();
            SecretStore.Load().Clear();
            File.WriteAllText(LogPath, "session sign-out ok");
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(LogPath, "session sign-out failed: " + ex.GetType().Name + ": " + ex.Message);
            return 92;
        }
    }

    public static async Task<int> RunPostSignOutAsync()
    {
        try
        {
            var baseUrl = RequiredEnv("CYBERIA_BASE_URL");
            var store = SecretStore.Load();
            if (store.Get("access_token") is not null
                || store.Get("device_token") is not null)
            {
                throw new InvalidOperationException("Sensitive session material survived sign-out");
            }
            var api = new CyberiaApiClient(baseUrl);
            var rejected = false;
            try
            {
                // Only a 401 CyberiaApiException proves rejection. A successful call or any other
                // error ends in the outer catch with code 93.
                await api.GetDevicesAsync("", CancellationToken.None);
            }
            catch (CyberiaApiException exception) when (exception.StatusCode == 401)
            {
                rejected = true;
            }
            if (!rejected)
            {
                throw new InvalidOperationException(
                    "Remote API did not reject an empty session");
            }
            File.WriteAllText(LogPath, "session post-signout ok");
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(LogPath, "session post-signout failed: " + ex.GetType().Name + ": " + ex.Message);
            return 93;
        }
    }

    private static string RequiredEnv(string name)
    {
        return Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException($"{name} is not configured");
    }
}
