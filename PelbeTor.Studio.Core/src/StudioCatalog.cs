namespace PelbeTor.Studio.Core;

/// <summary>
/// Sequence is stored as the channel cursor after each accepted catalog.
/// </summary>
public sealed record StudioCatalog(
    int Schema,
    string Channel,
    long Sequence,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    MsiRelease[] Releases);
