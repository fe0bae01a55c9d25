namespace PelbeTor.Studio.Core;

/// <summary>
/// Payload and Signature are base64 text; the signature covers the decoded payload bytes.
/// </summary>
public sealed record SignedCatalogEnvelope(string Payload, string Signature);
