using PelbeTor.Studio.App;
using PelbeTor.Studio.Core;

namespace PelbeTor.Studio.Tests;

/// <summary>One test a job, through the view model as the window drives it.</summary>
public class JobTests
{
    [Fact]
    public async Task ChecksTheBundledCatalogWhenNoTrustIsConfigured()
    {
        // With no trust file only the bundled catalog is shown: Studio reports itself running, and
        // prime cannot be installed.
        using var h = new Harness(trusted: false);
        await h.ViewModel.RefreshAsync();
        Assert.Equal("ACTUALIZACIONES ONLINE SIN CONFIGURAR", h.ViewModel.CatalogState);
        Assert.Equal("Catálogo local incluido", h.ViewModel.CatalogSource);
        Assert.Equal(StudioProducts.All.Count, h.ViewModel.VisibleProducts.Count);
        Assert.Equal("En ejecución", h["studio"].PrimaryText);
        Assert.False(h["prime"].PrimaryEnabled);
    }

    [Fact]
    public async Task ChecksTheSignedFeed()
    {
        using var h = new Harness();
        await h.Offered("prime");
        Assert.Equal("CATÁLOGO FIRMADO VERIFICADO", h.ViewModel.CatalogState);
        // The source label is built from the feed host and the signature scheme.
        Assert.Equal("pelbetor.example · RSA-PSS", h.ViewModel.CatalogSource);
        Assert.Equal(StudioAction.Install, h["prime"].PrimaryAction);
        Assert.True(h["prime"].PrimaryEnabled);
        Assert.Equal("DISPONIBLE PARA INSTALAR", h["prime"].StateText);
        Assert.Equal(1, h.ViewModel.AvailableCount);
    }

    [Fact]
    public async Task OpensASignedCatalogFileAndALocalMsiThatInstallsWithoutDownload()
    {
        using var h = new Harness();
        var release = h.Package("prime", "1.0.0");
        var catalogFile = Path.Combine(h.Root, "catalog.json");
        // Signed with the trusted key but not served: the feed answers 404.
        File.WriteAllBytes(catalogFile, h.Envelope(Harness.Catalog(++h.Sequence, release)));
        var msi = Path.Combine(h.Root, "Prime.msi");
        // Moving the MSI off the server means the install can only use the imported file; the last
        // assertion checks nothing was downloaded.
        File.Move(Path.Combine(h.Server, "downloads", "prime-1.0.0.msi"), msi);

        await h.ViewModel.ImportCatalogAsync(catalogFile);
        Assert.False(h.ViewModel.StatusError, h.ViewModel.Status);
        // The feed is not served, so the state is offline, yet the imported catalog still offers
        // prime.
        Assert.Equal("SIN CONEXIÓN", h.ViewModel.CatalogState);
        Assert.Equal("DISPONIBLE PARA INSTALAR", h["prime"].StateText);
        await h.ViewModel.ImportCatalogAsync(msi);
        Assert.False(h.ViewModel.StatusError, h.ViewModel.Status);

        await h.ViewModel.RunProductAsync(h["prime"], StudioAction.Install);
        Assert.Equal("INSTALADA", h["prime"].StateText);
        Assert.False(Directory.Exists(Path.Combine(h.State, "Downloads")) && Directory.EnumerateFiles(Path.Combine(h.State, "Downloads")).Any());
    }

    [Fact]
    public async Task InstallsAProduct()
    {
        using var h = new Harness();
        var prime = await h.Offered("prime");
        var labels = new List<string>();
        // Each change is recorded in order; InlineContext delivers every progress report before
        // the run returns.
        prime.PropertyChanged += (_, _) => labels.Add(prime.ProgressLabel);

        await h.ViewModel.RunProductAsync(prime, prime.PrimaryAction);

        Assert.Contains(labels, l => l.StartsWith("Descargando · 100 %"));
        Assert.Contains("Verificando el paquete", labels);
        Assert.Contains(labels, l => l.StartsWith("Instalando"));
        Assert.Equal("Operación terminada · 100 %", prime.ProgressLabel);
        Assert.Equal("INSTALADA", prime.StateText);
        Assert.Equal("1.0.0", prime.VersionLabel);
        Assert.True(File.Exists(Path.Combine(h.Machine, "PelbeTorPrime", "PelbeTorPrime.exe")));
        // Exactly one result journal, and it records the installed version.
        Assert.Contains("\"version\":\"1.0.0\"", Assert.Single(h.Journals("*.result.json")));
    }

    [Fact]
    public async Task UpdatesOneProductAndThenAll()
    {
        using var h = new Harness();
        h.Publish(h.Package("prime", "1.0.0"), h.Package("academy", "1.0.0"));
        await h.ViewModel.RefreshAsync();
        await h.ViewModel.RunProductAsync(h["prime"], StudioAction.Install);
        await h.ViewModel.RunProductAsync(h["academy"], StudioAction.Install);
        h.Publish(h.Package("prime", "1.1.0"), h.Package("academy", "1.1.0"));
        await h.ViewModel.RefreshAsync();
        Assert.Equal(2, h.ViewModel.UpdateCount);
        Assert.Equal("1.0.0 → 1.1.0", h["prime"].VersionLabel);
        Assert.Equal("ACTUALIZACIÓN DISPONIBLE", h["prime"].StateText);

        await h.ViewModel.RunProductAsync(h["prime"], h["prime"].PrimaryAction);
        Assert.Equal("1.1.0", h["prime"].VersionLabel);
        // Only academy is still behind after prime is updated.
        Assert.Equal(1, h.ViewModel.UpdateCount);

        h.Publish(h.Package("prime", "1.2.0"), h.Package("academy", "1.2.0"));
        await h.ViewModel.RefreshAsync();
        // Execute does not hand back the task, so this polls IsBusy for at most 500 × 20 ms = 10
        // s.
        h.ViewModel.UpdateAllCommand.Execute(null);
        for (var i = 0; h.ViewModel.IsBusy && i < 500; i++) await Task.Delay(20);
        Assert.Equal(0, h.ViewModel.UpdateCount);
        Assert.Equal("1.2.0", h["prime"].VersionLabel);
        Assert.Equal("1.2.0", h["academy"].VersionLabel);
    }

    [Fact]
    public async Task UninstallsAProduct()
    {
        using var h = new Harness();
        var prime = await h.Installed("prime");
        Assert.True(prime.CanUninstall);
        await h.ViewModel.RunProductAsync(prime, StudioAction.Uninstall);
        Assert.False(prime.IsInstalled);
        Assert.Equal("DISPONIBLE PARA INSTALAR", prime.StateText);
        Assert.False(Directory.Exists(Path.Combine(h.Machine, "PelbeTorPrime")));
    }

    [Fact]
    public async Task OpensAnInstalledProductAndAPortableCopy()
    {
        using var h = new Harness();
        var portable = Path.Combine(h.Portables, "PelbeTor-Academy-1.0.0", "PelbeTor.Academy.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(portable)!);
        // Any managed assembly carries the product version that discovery reads.
        File.Copy(typeof(StudioManager).Assembly.Location, portable);
        var prime = await h.Installed("prime");
        // Academy is never published; it is found only as the portable copy under the search root.
        Assert.Equal("PORTABLE LOCAL", h["academy"].StateText);

        await h.ViewModel.RunProductAsync(prime, StudioAction.Open);
        await h.ViewModel.RunProductAsync(h["academy"], StudioAction.Open);
        Assert.Equal([Path.Combine(h.Machine, "PelbeTorPrime", "PelbeTorPrime.exe"), portable], File.ReadAllLines(Path.Combine(h.Machine, "launches.log")));
    }

    [Fact]
    public async Task CancelsARunningDownload()
    {
        using var h = new Harness();
        var prime = await h.Offered("prime");
        prime.PropertyChanged += (_, _) =>
        {
            // Cancels at the first download report while cancelling is still allowed, so the run
            // stops mid-download.
            if (prime.ProgressLabel.StartsWith("Descargando") && h.ViewModel.CanCancel) h.ViewModel.CancelCommand.Execute(null);
        };

        await h.ViewModel.RunProductAsync(prime, StudioAction.Install);

        Assert.StartsWith("Cancelada; se volverá a comprobar el estado", prime.ProgressLabel);
        Assert.False(prime.IsInstalled);
        Assert.Contains("\"cancelled\":true", Assert.Single(h.Journals("*.error.json")));
        // Cancelled before the installer ran, so no registration was ever written.
        Assert.False(File.Exists(Path.Combine(h.Machine, "registrations.json")));
    }

    [Fact]
    public async Task BrowsesWithFilterSearchSortLayoutAndLanguage()
    {
        using var h = new Harness();
        await h.Offered("prime");
        var vm = h.ViewModel;

        vm.Filter = StudioFilter.Local;
        // With only prime offered, Local holds Studio alone.
        Assert.Equal(["studio"], vm.VisibleProducts.Select(p => p.Id));
        vm.Filter = StudioFilter.Available;
        Assert.Equal(["prime"], vm.VisibleProducts.Select(p => p.Id));
        vm.Filter = StudioFilter.All;
        vm.Search = "navegador";
        Assert.Equal(["lab"], vm.VisibleProducts.Select(p => p.Id));
        vm.Search = "";
        Assert.Equal("Laboratorio online: se abre en el navegador.", vm.VisibleProducts.Single(p => p.Id == "lab").Description);

        vm.Sort = StudioSort.Recent;
        Assert.Equal("prime", vm.VisibleProducts[0].Id);
        vm.Sort = StudioSort.Status;
        Assert.Equal(["lab", "prime", "studio"], vm.VisibleProducts.Take(3).Select(p => p.Id));
        vm.Sort = StudioSort.Name;
        Assert.Equal(StudioProducts.All.Select(p => p.Name).Order(StringComparer.CurrentCultureIgnoreCase), vm.VisibleProducts.Select(p => p.Name));

        vm.IsListMode = true;
        Assert.False(vm.IsGridMode);
        vm.Language = "en";
        Assert.Equal("SIGNED CATALOG VERIFIED", vm.CatalogState);
        Assert.Equal("Running", h["studio"].PrimaryText);
        vm.Search = "browser";
        // Ten applications in all, and "browser" matches one of them in English.
        Assert.Equal("1 of 10 applications", vm.CountLabel);
    }
}
