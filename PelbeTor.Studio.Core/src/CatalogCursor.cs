namespace PelbeTor.Studio.Core;

/// <summary>
/// The last accepted sequence of a feed and the SHA-256 of the payload accepted at it.
/// </summary>
public sealed record CatalogCursor(long Sequence, string PayloadSha256);
