/*
 * Runs a notification-area icon whose context menu shows account, connection, device, hardware and
 * seller-runtime status and offers the matching actions. Stored credentials are loaded at
 * construction; sign-in gets an access token, registers the device and opens a device session,
 * saving each result as it arrives. A background heartbeat loop reports status and runtime
 * telemetry, backing off on failure and recording a connection state. Every change rebuilds the
 * whole menu on the UI synchronization context captured at construction. A crashed runtime may be
 * restarted once after a delay, and a startup update check only flags a menu item.
 */
using Microsoft.Win32;

namespace CyroVio;

internal sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Sent as the status string with every heartbeat.
    /// </summary>
    private const string HeartbeatOnline = "online";
    private readonly CyberiaApiClient _api;
    private readonly SecretStore _secrets;
    private readonly UpdateChecker _updateChecker;
    private readonly SellerRuntimeController _runtime = new();
    /// <summary>
    /// Collected once; the same hardware snapshot feeds the menu, device registration and each
    /// heartbeat.
    /// </summary>
    private readonly SystemInfo _system = SystemInfoCollector.Collect();
    private readonly NotifyIcon _tray;
    /// <summary>
    /// Null when constructed without a synchronization context, in which case RebuildMenu runs on
    /// whatever thread calls it.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Serializes swapping and disposing the tray menu, since rebuilds can be requested from
    /// background tasks.
    /// </summary>
    private readonly object _menuGate = new();
    private string? _accessToken;
    private string? _email;
    private string? _deviceId;
    private string? _deviceToken;
    private string _connectionState = "Disconnected";
    private DateTime? _lastHeartbeatAt;
    private string? _pendingUpdateVersion;
    private bool _disposed;
    /// <summary>
    /// 30 seconds after a success, doubled per failure and capped at 300: 30, 60, 120, 240, 300,
    /// 300.
    /// </summary>
    private int _heartbeatIntervalSeconds = 30;
    /// <summary>
    /// Heartbeat loop generation counter; each loop takes a number and exits once a newer loop has
    /// taken a higher one.
    /// </summary>
    private int _heartbeatLoop;

    public TrayApplicationContext()
    {
        // One base URL serves the API client, the update checker and every console or download
        // link.
        var baseUrl = Environment.GetEnvironmentVariable("CYBERIA_BASE_URL") ?? "https://preview.service.example";
        // Captured before any background task starts, so later RebuildMenu calls from tasks can
        // post back to this thread.
        _ui = SynchronizationContext.Current;
        _api = new CyberiaApiClient(baseUrl);
        _updateChecker = new UpdateChecker(baseUrl);
        _secrets = SecretStore.Load();
        _accessToken = _secrets.Get("access_token");
        _email = _secrets.Get("email");
        _deviceId = _secrets.Get("device_id");
        _deviceToken = _secrets.Get("device_token");
        _tray = new NotifyIcon { Text = "CyroVio", Icon = SystemIcons.Application, Visible = true };
        RebuildMenu();
        _runtime.StateChanged += (_, _) =>
        {
            RebuildMenu();
            // TryBeginAutoRestart gates the restart, and a device token is required because the
            // runtime is started with it.
            if (_runtime.State == SellerRuntimeState.Crashed && _runtime.TryBeginAutoRestart() &&
                !string.IsNullOrWhiteSpace(_deviceToken))
            {
                _ = Task.Run(async () =>
                {
                    // State and token are checked again after the delay because the user may stop
                    // the runtime or sign out meanwhile.
                    await Task.Delay(TimeSpan.FromSeconds(2));
                    if (_runtime.State == SellerRuntimeState.Crashed && !string.IsNullOrWhiteSpace(_deviceToken))
                    {
                        _runtime.Start(_api.BaseUrl, _deviceToken, 1);
                        RebuildMenu();
                    }
                });
            }
        };
        // The heartbeat resumes at startup only when both a stored access token and a device token
        // exist.
        if (!string.IsNullOrWhiteSpace(_accessToken) && !string.IsNullOrWhiteSpace(_deviceToken))
        {
            _ = Task.Run(HeartbeatLoopAsync);
        }
        _ = Task.Run(StartupUpdateCheckAsync);
    }

    private void RebuildMenu()
    {
        // Once disposed, rebuilds are ignored, including ones already posted to the UI thread.
        if (_disposed)
        {
            return;
        }
        // Called from heartbeat and update tasks; rather than touching controls off-thread, the
        // rebuild is re-posted to the captured context.
        if (_ui is not null && SynchronizationContext.Current != _ui)
        {
            _ui.Post(_ => RebuildMenu(), null);
            return;
        }
        // Each rebuild creates a fresh menu whose labels reflect the fields at this moment.
        var menu = new ContextMenuStrip();
        menu.Items.Add(Disabled(_email ?? "Not signed in"));
        menu.Items.Add(Disabled($"Status: {_connectionState} · Last heartbeat {HeartbeatLabel()}"));
        menu.Items.Add(Disabled($"Device: {(_deviceId is null ? "No device registered" : ShortId(_deviceId))}"));
        menu.Items.Add(Disabled($"{_system.CpuModel} · {RamLabel(_system.RamBytes)} · {_system.Gpu}"));
        menu.Items.Add(Disabled($"Seller runtime: {RuntimeLabel()}"));
        menu.Items.Add(Disabled($"Version {VersionInfo.Current}"));
        menu.Items.Add(new ToolStripSeparator());
        // The device token alone decides the layout: an access token without a device token still
        // shows Sign in.
        if (string.IsNullOrWhiteSpace(_deviceToken))
        {
            menu.Items.Add(Action("Sign in…", SignIn));
        }
        else
        {
            menu.Items.Add(Action(_runtime.State == SellerRuntimeState.Running ? "Stop seller runtime" : "Start seller runtime", ToggleRuntime));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Action("Open Console", () => OpenUrl($"{_api.BaseUrl}/console")));
            menu.Items.Add(Action("Open Devices", () => OpenUrl($"{_api.BaseUrl}/console/devices")));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Action("Sign out", SignOut));
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Action("Check for updates…", CheckForUpdates));
        if (_pendingUpdateVersion is not null)
        {
            menu.Items.Add(Action($"Update available (v{_pendingUpdateVersion})", OpenDownloadPage));
        }
        menu.Items.Add(LaunchAtLoginItem());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Action("Quit Cyberia", Quit));
        lock (_menuGate)
        {
            var previous = _tray.ContextMenuStrip;
            // Assign the replacement before disposing so NotifyIcon never observes
            // a disposed menu.
            _tray.ContextMenuStrip = menu;
            // An open menu is disposed once it closes: Mono keeps the keyboard on it until then.
            if (previous is { Visible: true })
            {
                previous.Closed += (_, _) => previous.Dispose();
            }
            else
            {
                previous?.Dispose();
            }
        }
    }

    private ToolStripMenuItem Disabled(string text)
    {
        var item = new ToolStripMenuItem(text);
        item.Enabled = false;
        return item;
    }

    private ToolStripMenuItem Action(string text, Action action)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => action();
        return item;
    }

    private ToolStripMenuItem LaunchAtLoginItem()
    {
        // The checkmark reads the registry at build time, so the click rebuilds the menu to show
        // the new state.
        var item = new ToolStripMenuItem("Launch at login") { Checked = IsLaunchAtLoginEnabled() };
        item.Click += (_, _) => { ToggleLaunchAtLogin(); RebuildMenu(); };
        return item;
    }

    /// <summary>
    /// Each step needs the previous one's result: access token, then device id, then device token.
    /// If a later step fails, earlier values stay in the fields and store, the error is shown and
    /// the menu rebuilt.
    /// </summary>
    private async void SignIn()
    {
        using var dialog = new SignInDialog();
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        try
        {
            var result = await _api.SignInAsync(dialog.Email, dialog.Password, _shutdown.Token);
            _accessToken = result.AccessToken;
            _email = dialog.Email;
            _secrets.Set("access_token", _accessToken);
            _secrets.Set("email", _email);
            var device = await _api.RegisterDeviceAsync(_system.DeviceName, _system, _accessToken, _shutdown.Token);
            _deviceId = device.DeviceId;
            _secrets.Set("device_id", _deviceId);
            var session = await _api.StartDeviceSessionAsync(device.DeviceId, _accessToken, _shutdown.Token);
            _deviceToken = session.DeviceToken;
            _secrets.Set("device_token", _deviceToken);
            _connectionState = "Connected";
            // Starting a new loop raises the generation, so any older loop exits at its next
            // check.
            _ = Task.Run(HeartbeatLoopAsync);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Cancellation from shutdown is ignored silently; every other failure is reported
            // here.
            MessageBox.Show($"Sign-in failed: {error.Message}", "CyroVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        RebuildMenu();
    }

    /// <summary>
    /// Runs until shutdown, until the device token is cleared by SignOut, or until a later sign-in
    /// starts a newer loop; the delay uses the current backoff interval, re-read each iteration.
    /// </summary>
    private async Task HeartbeatLoopAsync()
    {
        // Generation taken before the first iteration; compared on each pass to detect a newer
        // loop.
        var loop = Interlocked.Increment(ref _heartbeatLoop);
        while (!_shutdown.IsCancellationRequested)
        {
            if (string.IsNullOrWhiteSpace(_deviceToken) || loop != Volatile.Read(ref _heartbeatLoop))
            {
                break;
            }
            // Failures are handled inside HeartbeatOnceAsync, so a failed heartbeat never ends the
            // loop.
            await HeartbeatOnceAsync();
            try
            {
                // The interval is read here after the heartbeat has updated it, so backoff applies
                // to this wait; shutdown cancels the wait and ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(_heartbeatIntervalSeconds), _shutdown.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task HeartbeatOnceAsync()
    {
        // Copied once so a concurrent SignOut clearing the field cannot change the token mid-call.
        var token = _deviceToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }
        try
        {
            await _api.HeartbeatAsync(
                token,
                true,
                1,
                HeartbeatOnline,
                _system,
                _runtime.Telemetry(_system.ActiveRamBytes),
                _shutdown.Token);
            // A success records the time, marks the connection and resets the backoff to 30
            // seconds.
            _lastHeartbeatAt = DateTime.UtcNow;
            _connectionState = "Connected";
            _heartbeatIntervalSeconds = 30;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (CyberiaApiException error)
        {
            // The message check runs first, so an "Invalid device session" error shows Device
            // revoked even with status 401; otherwise 503 gives Server unavailable, 401
            // Authentication required, and 404 Reconnecting.
            _connectionState = error.Message.Contains("Invalid device session", StringComparison.OrdinalIgnoreCase)
                ? "Device revoked"
                : error.StatusCode >= 500 ? "Server unavailable" : error.StatusCode == 401 ? "Authentication required" : "Reconnecting";
            // From 240 seconds the next wait is min(480, 300) = 300.
            _heartbeatIntervalSeconds = Math.Min(_heartbeatIntervalSeconds * 2, 300);
        }
        catch
        {
            // Non-API failures such as network errors back off the same way.
            _connectionState = "Reconnecting";
            _heartbeatIntervalSeconds = Math.Min(_heartbeatIntervalSeconds * 2, 300);
        }
        // Reached after success or failure; cancellation returns above without a rebuild.
        RebuildMenu();
    }

    private void ToggleRuntime()
    {
        var token = _deviceToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }
        if (_runtime.State == SellerRuntimeState.Running)
        {
            _runtime.Stop();
        }
        else if (!_runtime.Start(_api.BaseUrl, token, 1))
        {
            // Falls back to a generic message when the runtime recorded no error.
            MessageBox.Show(_runtime.LastError ?? "Seller runtime could not be started.", "CyroVio",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        RebuildMenu();
    }

    private async void CheckForUpdates()
    {
        var result = await _updateChecker.CheckAsync(_shutdown.Token);
        // Any status other than the three named ones, including an unreachable service, falls to
        // the last message.
        var message = result.Status switch
        {
            UpdateStatus.UpToDate => $"CyroVio {VersionInfo.Current} is the latest version.",
            UpdateStatus.UpdateAvailable => $"Version {result.LatestVersion} is available. Open the download page?",
            UpdateStatus.NoWindowsDownload => $"Version {result.LatestVersion} is known, but no Windows x64 download is available yet.",
            _ => "The update service is unreachable. Check your connection and try again.",
        };
        // Only an available update asks Yes/No; every other result is an OK-only notice.
        if (result.Status == UpdateStatus.UpdateAvailable)
        {
            if (MessageBox.Show(message, "CyroVio", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                OpenDownloadPage();
            }
        }
        else
        {
            MessageBox.Show(message, "CyroVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private async Task StartupUpdateCheckAsync()
    {
        var result = await _updateChecker.CheckAsync(_shutdown.Token);
        // A version is required because the menu item displays it.
        if (result.Status == UpdateStatus.UpdateAvailable && result.LatestVersion is not null)
        {
            // Only mark the menu item; never download, replace, restart, or force.
            _pendingUpdateVersion = result.LatestVersion;
            RebuildMenu();
        }
    }

    private void OpenDownloadPage()
    {
        OpenUrl(_api.BaseUrl + "/download");
    }

    private void SignOut()
    {
        // Clearing the device token also ends the heartbeat loop at its next check, and the menu
        // reverts to Sign in.
        _runtime.Stop();
        _accessToken = null;
        _email = null;
        _deviceId = null;
        _deviceToken = null;
        _secrets.Clear();
        _connectionState = "Disconnected";
        _lastHeartbeatAt = null;
        RebuildMenu();
    }

    private void Quit()
    {
        _runtime.Stop();
        // Cancelling ends the heartbeat wait and any API or update call given this token.
        _shutdown.Cancel();
        _tray.Visible = false;
        // Ends this context's message loop; the icon is hidden first.
        ExitThread();
    }

    private void ToggleLaunchAtLogin()
    {
        try
        {
            // CreateSubKey opens or creates the per-user Run key; the value named CyroVio holds
            // the quoted executable path.
            using var run = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            if (IsLaunchAtLoginEnabled())
            {
                // Passing false means a missing value does not throw.
                run?.DeleteValue("CyroVio", false);
            }
            else
            {
                // Quoted so an executable path containing spaces is read as one command.
                run?.SetValue("CyroVio", $"\"{Application.ExecutablePath}\"");
            }
        }
        catch (Exception error)
        {
            // Registry errors are shown as a warning instead of propagating into the click
            // handler.
            MessageBox.Show($"Launch at login could not be updated: {error.Message}", "CyroVio",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private bool IsLaunchAtLoginEnabled()
    {
        using var run = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
        // A missing key yields null and a non-string value counts as disabled.
        return run?.GetValue("CyroVio") is string;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // Shell execute opens the URL with the default handler; failures are swallowed, with
            // an xdg-open retry on Unix.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch when (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            // Mono's shell execute gives up before it runs its URL handler, so run it here.
            try
            {
                // The URL is quoted so it reaches xdg-open as one argument; a failure here is
                // ignored too.
                System.Diagnostics.Process.Start("xdg-open", $"\"{url}\"");
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    private string HeartbeatLabel()
    {
        // Local time of the last successful heartbeat, or a dash before the first success and
        // after sign-out.
        return _lastHeartbeatAt?.ToLocalTime().ToString("HH:mm:ss") ?? "—";
    }

    private string RuntimeLabel()
    {
        // A bundled runtime takes precedence over a custom path in the label.
        var source = _runtime.BundledRuntimePath is not null ? "bundled" : _runtime.CustomRuntimePath is not null ? "custom path" : "unavailable";
        // Any state not listed, such as stopped, shows as "stopped".
        var state = _runtime.State switch
        {
            SellerRuntimeState.Running => "running",
            SellerRuntimeState.Crashed => "crashed",
            SellerRuntimeState.Error => "error",
            _ => "stopped",
        };
        return $"{source} · {state}";
    }

    private static string RamLabel(ulong bytes)
    {
        // Zero means unknown; 17179869184 bytes gives 16.0 GB RAM.
        return bytes == 0 ? "RAM unknown" : $"{bytes / 1024d / 1024d / 1024d:0.0} GB RAM";
    }

    private static string ShortId(string id)
    {
        // A 20-character id shows its first 12 characters plus an ellipsis; 12 or fewer show
        // whole.
        return id.Length <= 12 ? id : id[..12] + "…";
    }

    protected override void Dispose(bool disposing)
    {
        // Runs the shutdown steps once; setting the flag makes later and already-posted rebuilds
        // return early.
        if (!_disposed && disposing)
        {
            _runtime.Stop();
            _shutdown.Cancel();
            _tray.Dispose();
            _disposed = true;
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Modal form that SignIn shows; the Sign in button closes it with DialogResult.OK, and Enter and
/// Escape map to Sign in and Cancel.
/// </summary>
internal sealed class SignInDialog : Form
{
    /// <summary>
    /// The email is trimmed of surrounding spaces; the password is returned exactly as typed.
    /// </summary>
    public string Email => _email.Text.Trim();
    public string Password => _password.Text;
    private readonly TextBox _email = new()
    {
        PlaceholderText = "Email"
    };
    private readonly TextBox _password = new() { PlaceholderText = "Password", UseSystemPasswordChar = true };

    public SignInDialog()
    {
        Text = "Sign in to Cyberia";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(340, 150);
        _email.Location = new Point(12, 20);
        _email.Width = 316;
        _password.Location = new Point(12, 54);
        _password.Width = 316;
        var cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(172, 92),
            Size = new Size(76, 28)
        };
        var signIn = new Button
        {
            Text = "Sign in",
            DialogResult = DialogResult.OK,
            Location = new Point(252, 92),
            Size = new Size(76, 28)
        };
        Controls.AddRange(new Control[] { _email, _password, cancel, signIn });
        AcceptButton = signIn;
        CancelButton = cancel;
    }
}
