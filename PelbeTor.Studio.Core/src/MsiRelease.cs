namespace PelbeTor.Studio.Core;

/// <summary>
/// One MSI package offered by a catalog; StudioManager compares two of them by value.
/// </summary>
public sealed record MsiRelease(
    string ProductId,
    string Version,
    string ProductCode,
    string UpgradeCode,
    long Bytes,
    string Sha256,
    string? NotesEs = null,
    string? NotesEn = null,
    string? BundledFile = null,
    string? DownloadUrl = null,
    DateTimeOffset? ReleasedUtc = null);
