/*
 * Launches an external seller runtime executable as a child process and tracks it through one
 * state shared under _gate. Start resolves the executable and moves to Running or Error. Stop
 * detaches the process under the lock before killing it, so the Exited callback finds no match and
 * the state stays Stopped. Only an exit of the process still held becomes Crashed. StateChanged is
 * raised after the lock is released, and Telemetry reads the current state for heartbeats.
 */
namespace CyroVio;

internal enum SellerRuntimeState
{
    Stopped,
    Running,
    Crashed,
    Error
}

internal enum UpdateStatus
{
    UpToDate,
    UpdateAvailable,
    NoWindowsDownload,
    Unavailable
}

/// <summary>
/// What a heartbeat reports of the runtime.
/// </summary>
internal sealed record SellerRuntimeTelemetry(string State, int? ProcessId, ulong ActiveRamBytes);

/// <summary>
/// Starts the seller runtime and watches it: an exit that Stop did not ask for is Crashed, and a
/// start that fails is Error with LastError set.
/// </summary>
internal sealed class SellerRuntimeController
{
    private const string RuntimeFileName = "cyberia-seller-runtime.exe";
    private const int AutoRestartLimit = 3;
    private readonly object _gate = new();
    private System.Diagnostics.Process? _process;
    /// <summary>
    /// Counts restart grants. Only TryBeginAutoRestart touches it, through Interlocked, so
    /// concurrent callers each see a distinct count.
    /// </summary>
    private int _autoRestarts;

    public event EventHandler? StateChanged;

    public SellerRuntimeState State { get; private set; } = SellerRuntimeState.Stopped;

    public string? LastError { get; private set; }

    public int? ProcessId { get; private set; }

    public string? BundledRuntimePath
    {
        get
        {
            // Resolved against the application's base directory, so the executable must sit in a
            // runtime subfolder beside it. Returns null when the file is absent.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", RuntimeFileName);
            return File.Exists(path) ? path : null;
        }
    }

    public string? CustomRuntimePath
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("CYBERIA_SELLER_RUNTIME_PATH");
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
        }
    }

    public bool Installed => BundledRuntimePath is not null || CustomRuntimePath is not null;

    /// <summary>
    /// Starts the runtime unless it is already running; the device token is handed over in the
    /// environment, not on the command line.
    /// </summary>
    public bool Start(string baseUrl, string deviceToken, int slots)
    {
        lock (_gate)
        {
            if (State == SellerRuntimeState.Running)
            {
                return true;
            }
            try
            {
                // The bundled copy wins whenever it exists, and the environment override is used
                // only otherwise. With neither, the throw lands in the catch below and the state
                // becomes Error.
                var path = BundledRuntimePath ?? CustomRuntimePath
                    ?? throw new FileNotFoundException("The seller runtime is not installed.");
                var info = new System.Diagnostics.ProcessStartInfo(path, $"--base-url \"{baseUrl}\" --slots {slots}")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                info.EnvironmentVariables["CYBERIA_DEVICE_TOKEN"] = deviceToken;
                // EnableRaisingEvents is required for Exited to fire. The handler is attached
                // before Start, so even an immediate exit reaches OnExited with this exact
                // instance.
                var process = new System.Diagnostics.Process { StartInfo = info, EnableRaisingEvents = true };
                process.Exited += (_, _) => OnExited(process);
                process.Start();
                _process = process;
                ProcessId = process.Id;
                LastError = null;
                State = SellerRuntimeState.Running;
            }
            catch (Exception error)
            {
                _process = null;
                ProcessId = null;
                LastError = $"Seller runtime could not be started: {error.Message}";
                State = SellerRuntimeState.Error;
            }
        }
        // Raised after the lock is released. The early return for an already running process
        // raises nothing.
        StateChanged?.Invoke(this, EventArgs.Empty);
        return State == SellerRuntimeState.Running;
    }

    public void Stop()
    {
        System.Diagnostics.Process? process;
        lock (_gate)
        {
            process = _process;
            _process = null;
            ProcessId = null;
            State = SellerRuntimeState.Stopped;
        }
        if (process is null)
        {
            return;
        }
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException)
        {
        }
        process.Dispose();
        // Only reached when a process was held. Stopping an idle controller sets State to Stopped
        // without raising the event.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Grants a crashed runtime a restart a fixed number of times, then refuses.
    /// </summary>
    public bool TryBeginAutoRestart()
    {
        // Calls one to three return true and every later call returns false; for example, the
        // fourth Increment yields 4, which is above the limit of 3.
        return Interlocked.Increment(ref _autoRestarts) <= AutoRestartLimit;
    }

    public SellerRuntimeTelemetry Telemetry(ulong activeRamBytes)
    {
        // The enum name is lowercased, so Crashed becomes "crashed". ProcessId is non-null only
        // while Running.
        return new SellerRuntimeTelemetry(State.ToString().ToLowerInvariant(), ProcessId, activeRamBytes);
    }

    private void OnExited(System.Diagnostics.Process process)
    {
        lock (_gate)
        {
            // Stop has already let go of the process it asked to end.
            if (!ReferenceEquals(process, _process))
            {
                return;
            }
            _process = null;
            ProcessId = null;
            LastError = "The seller runtime exited unexpectedly.";
            State = SellerRuntimeState.Crashed;
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
