using System.Text.Json;
using PelbeTor.Studio.Core;

namespace PelbeTor.Studio.Stubs;

/// <summary>
/// Stand-in for Windows Installer (the registry, msi.dll, WinVerifyTrust and msiexec), which only
/// Windows has. Its machine is the folder it is given: a package is a UTF-8 text file of Name=Value
/// Property-table lines named *.msi, an installed product is its executable in the product's
/// InstallFolder there, registrations.json holds the registrations, and launches.log records each
/// Open instead of starting a Windows program.
/// </summary>
public sealed class WindowsInstallerStandIn(string machine) : IInstallerGateway
{
    private string Registrations => Path.Combine(machine, "registrations.json");

    public MsiMetadata Inspect(string path)
    {
        var properties = File.ReadAllLines(path).Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.Ordinal);
        string Property(string name) => properties.TryGetValue(name, out var value) ? value : throw new InvalidDataException($"The package has no {name} property.");
        return new(Property("ProductName"), Property("ProductVersion"), Property("ProductCode"), Property("UpgradeCode"));
    }

    // Nothing here carries an Authenticode signature.
    public string AuthenticodeStatus(string path) => "NotSigned";

    public async Task<InstallationResult> InstallAsync(string msi, MsiRelease release, string log, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var package = Inspect(msi);
        var product = StudioProducts.Get(release.ProductId);
        var directory = Path.Combine(machine, product.InstallFolder!);
        var executable = Path.Combine(directory, product.ExecutableName!);
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(executable, package.ProductName + " " + package.ProductVersion, CancellationToken.None);
        var registrations = Read();
        registrations[product.Id] = new(product.Id, package.ProductVersion, directory, executable, InstallationKind.Msi, package.ProductCode);
        return Finish(registrations, log, $"Installed {package.ProductName} {package.ProductVersion} from {msi}", 0);
    }

    public Task<InstallationResult> UninstallAsync(ProductInstallation installation, string log, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var registrations = Read();
        // 1605 is msiexec's answer for a product that is not installed.
        if (!registrations.Remove(installation.ProductId)) return Task.FromResult(Finish(registrations, log, "Unknown product " + installation.ProductCode, 1605));
        if (Directory.Exists(installation.Directory)) Directory.Delete(installation.Directory, true);
        return Task.FromResult(Finish(registrations, log, "Removed " + installation.ProductCode, 0));
    }

    // As the real gateway does, a registration whose executable is gone is not reported.
    public IReadOnlyList<ProductInstallation> DiscoverManaged() => Read().Values.Where(x => File.Exists(x.Executable)).ToList();

    public bool IsApplicationRunning(ProductDefinition product) => new WindowsInstallerGateway().IsApplicationRunning(product);

    public void Open(ProductInstallation installation)
    {
        var product = StudioProducts.Get(installation.ProductId);
        if (!File.Exists(installation.Executable) || Path.GetFileName(installation.Executable) != product.ExecutableName)
            throw new FileNotFoundException("Application executable is unavailable.");
        File.AppendAllText(Path.Combine(machine, "launches.log"), installation.Executable + Environment.NewLine);
    }

    private Dictionary<string, ProductInstallation> Read() => File.Exists(Registrations)
        ? JsonSerializer.Deserialize<Dictionary<string, ProductInstallation>>(File.ReadAllBytes(Registrations))!
        : new(StringComparer.Ordinal);

    private InstallationResult Finish(Dictionary<string, ProductInstallation> registrations, string log, string line, int exitCode)
    {
        File.WriteAllBytes(Registrations, JsonSerializer.SerializeToUtf8Bytes(registrations));
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.WriteAllText(log, line + Environment.NewLine + "Exit code " + exitCode + Environment.NewLine);
        return CatalogSecurity.InterpretMsiExitCode(exitCode);
    }
}
