/*
 * An identity triple plus hash and file path for a local package.
 */
namespace PelbeTor.Studio.Core;

public sealed record LocalPackageReference(string ProductId, string Version, string Sha256, string Path);
