namespace PelbeTor.Studio.Core;

/// <summary>
/// What publisher-trust.json holds: the signed feed's address and the publisher's public key.
/// </summary>
public sealed record CatalogTrust(string FeedUrl, string PublicKeyPem);
