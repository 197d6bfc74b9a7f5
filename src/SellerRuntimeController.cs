namespace CyroVio;

/// <summary>
/// Crashed and Error are separate from Stopped, so a check for Stopped does not accept them.
/// </summary>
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
