/*
 * Carries an update check's required status and optional release details, which default to null or
 * false.
 */
namespace CyroVio;

internal sealed record UpdateCheckResult(
    UpdateStatus Status,
    string? LatestVersion = null,
    string? DownloadUrl = null,
    string? ReleaseChannel = null,
    bool Signed = false,
    string? Sha256 = null,
    string? MinimumSupportedVersion = null,
    string? RollbackVersion = null);
