/*
 * Describes one installed product: id, version, directory, executable and kind, with ProductCode
 * defaulting to null.
 */
namespace PelbeTor.Studio.Core;

public sealed record ProductInstallation(
    string ProductId,
    string Version,
    string Directory,
    string Executable,
    InstallationKind Kind,
    string? ProductCode = null);
