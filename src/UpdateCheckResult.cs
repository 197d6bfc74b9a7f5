using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyroVio;

/// <summary>
/// Result of one update check; nullable fields may be absent depending on Status.
/// </summary>
internal sealed record UpdateCheckResult(
    UpdateStatus Status,
    string? LatestVersion,
    string? DownloadUrl,
    string Channel,
    bool Signed,
    string? Sha256,
    string? MinimumSupportedVersion,
    string? RollbackVersion);
