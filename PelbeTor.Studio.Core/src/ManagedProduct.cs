/*
 * Record that joins a definition, an optional installation and a release with four action flags
 * and two message strings.
 */
namespace PelbeTor.Studio.Core;

public sealed record ManagedProduct(
    ProductDefinition Definition,
    ProductInstallation? Installation,
    MsiRelease Release,
    bool CanInstall,
    bool CanUpdate,
    bool CanOpen,
    bool CanUninstall,
    string MessageEs,
    string MessageEn);
