using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.Studio.App;
using PelbeTor.Studio.Core;
using PelbeTor.Studio.Stubs;

namespace PelbeTor.Studio.Tests;

/// <summary>
/// StudioMainViewModel over CoreStudioBackend over a StudioManager built as StudioBackendFactory
/// builds it, over temporary folders and with the stubs in place of Windows Installer and the
/// update server. The harness holds the publisher's key and signs the feed that the server serves.
/// </summary>
public sealed class Harness : IDisposable
{
    public const string Feed = "https://pelbetor.example/updates/studio/stable-v4.json";
    public readonly string Root = Directory.CreateTempSubdirectory("studio-").FullName;
    public readonly RSA Key = RSA.Create(2048);
    public readonly StudioManager Manager;
    public readonly StudioMainViewModel ViewModel;
    public long Sequence = 19;
    public string Distribution => Path.Combine(Root, "dist");
    public string State => Path.Combine(Root, "state");
    public string Machine => Path.Combine(Root, "machine");
    public string Server => Path.Combine(Root, "server");
    public string Portables => Path.Combine(Root, "desktop", "publish");

    public Harness(bool trusted = true)
    {
        // Progress callbacks run where they are reported, so every report reaches the card in order.
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        Directory.CreateDirectory(Machine);
        Directory.CreateDirectory(Distribution);
        var server = new UpdateServerStandIn(Server);
        Manager = new StudioManager(Distribution, State, installer: new WindowsInstallerStandIn(Machine),
            feedTransport: server, downloadTransport: server, portableSearchRoots: [Portables]) { RunningApplicationVersion = StudioBackendFactory.RunningApplicationVersion };
        ViewModel = new StudioMainViewModel(new CoreStudioBackend(Manager)) { ConfirmAsync = _ => Task.FromResult(true) };
        if (trusted) Trust(Feed);
    }

    public StudioProductViewModel this[string id] => ViewModel.VisibleProducts.Single(p => p.Id == id);

    public void Trust(string feed, string folder = "", RSA? key = null)
    {
        Directory.CreateDirectory(folder = folder.Length == 0 ? State : folder);
        File.WriteAllBytes(Path.Combine(folder, "publisher-trust.json"), JsonSerializer.SerializeToUtf8Bytes(
            new CatalogTrust(feed, (key ?? Key).ExportSubjectPublicKeyInfoPem()), CatalogSecurity.Json));
    }

    /// <summary>A stand-in MSI on the update server, and its release.</summary>
    public MsiRelease Package(string id, string version)
    {
        var product = StudioProducts.Get(id);
        var name = $"{id}-{version}.msi";
        var path = Path.Combine(Server, "downloads", name);
        var code = Guid.NewGuid().ToString("B").ToUpperInvariant();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"ProductName={product.Name}\nProductVersion={version}\nProductCode={code}\nUpgradeCode={product.UpgradeCode}\n");
        return new(id, version, code, product.UpgradeCode!, new FileInfo(path).Length, PackageSafety.Sha256(path),
            DownloadUrl: "https://pelbetor.example/downloads/" + name, ReleasedUtc: DateTimeOffset.UtcNow);
    }

    public static StudioCatalog Catalog(long sequence, params MsiRelease[] releases) =>
        new(1, "stable", sequence, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(30), releases);

    public byte[] Envelope(StudioCatalog catalog, RSA? key = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(catalog, CatalogSecurity.Json);
        var signature = (key ?? Key).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedCatalogEnvelope(Convert.ToBase64String(payload), Convert.ToBase64String(signature)), CatalogSecurity.Json);
    }

    /// <summary>Signs the releases under the next sequence and serves them as the feed.</summary>
    public byte[] Publish(params MsiRelease[] releases) => Serve(Feed, Envelope(Catalog(++Sequence, releases)));

    public byte[] Serve(string feed, byte[] envelope)
    {
        var path = Path.Combine(Server, new Uri(feed).AbsolutePath.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, envelope);
        return envelope;
    }

    /// <summary>Publishes the product at 1.0.0 and checks the catalog through the view model.</summary>
    public async Task<StudioProductViewModel> Offered(string id)
    {
        Publish(Package(id, "1.0.0"));
        await ViewModel.RefreshAsync();
        return this[id];
    }

    /// <summary>Offers the product and installs it through the view model.</summary>
    public async Task<StudioProductViewModel> Installed(string id)
    {
        await ViewModel.RunProductAsync(await Offered(id), StudioAction.Install);
        Assert.True(this[id].IsInstalled, ViewModel.Status);
        return this[id];
    }

    public string[] Journals(string pattern) => Directory.Exists(Path.Combine(State, "Operations"))
        ? Directory.GetFiles(Path.Combine(State, "Operations"), pattern).Select(File.ReadAllText).ToArray() : [];

    public void Dispose()
    {
        Manager.Dispose();
        Key.Dispose();
        Directory.Delete(Root, true);
    }

    private sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state)
        {
            var previous = Current;
            SetSynchronizationContext(this);
            try { callback(state); } finally { SetSynchronizationContext(previous); }
        }
    }
}
