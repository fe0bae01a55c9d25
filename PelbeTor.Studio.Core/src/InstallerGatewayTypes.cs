/*
 * Declares the managed-action and installation-kind enums and the installer gateway contract. The
 * contract covers discovering managed installations, checking for running applications, inspecting
 * and signature-checking MSI files, running install or uninstall asynchronously, and opening an
 * installation.
 */
namespace PelbeTor.Studio.Core;

public enum ManagedAction { Install, Update, Open, Uninstall }
public enum InstallationKind { None, Msi, Portable, Web }

public interface IInstallerGateway
{
    IReadOnlyList<ProductInstallation> DiscoverManaged();
    bool IsApplicationRunning(ProductDefinition product);
    MsiMetadata Inspect(string path);
    string AuthenticodeStatus(string path);
    Task<InstallationResult> InstallAsync(string msi, MsiRelease release, string log, CancellationToken ct);
    Task<InstallationResult> UninstallAsync(ProductInstallation installation, string log, CancellationToken ct);
    void Open(ProductInstallation installation);
}
