namespace PelbeTor.Studio.Core;

/// <summary>
/// Keeps the payload and signature, so the catalog can be verified again before it is used.
/// </summary>
public sealed record VerifiedCatalog(
    StudioCatalog Catalog,
    CatalogOrigin Origin,
    string PayloadSha256,
    string SigningKeySha256,
    byte[] Payload,
    byte[] Signature);
