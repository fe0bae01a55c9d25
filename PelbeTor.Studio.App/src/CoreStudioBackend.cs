/*
 * Adapts the core StudioManager to the app's IStudioBackend, turning its catalog snapshots,
 * product states, actions and progress reports into the app's own types. Every call into the
 * manager runs on the thread pool through Task.Run, so the caller's thread only awaits. Refreshing
 * maps each managed product through MapProduct, while actions are forwarded with a ProgressBridge
 * that converts each progress report as it arrives. The backend owns the manager and disposes it
 * with itself.
 */
using System.Reflection;
using PelbeTor.Studio.Core;

namespace PelbeTor.Studio.App;

public sealed class CoreStudioBackend : IStudioBackend
{
    private readonly StudioManager _manager;
    public CoreStudioBackend(StudioManager manager) { _manager = manager; }
    public async Task<StudioCatalogSnapshot> RefreshAsync(CancellationToken cancellationToken)
    {
        // The refresh runs on a pool thread, and ConfigureAwait(false) lets the mapping below
        // continue there instead of returning to the caller's context.
        ManagerSnapshot snapshot = await Task.Run(() => _manager.RefreshAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        StudioProductSnapshot[] products = snapshot.Products.Select(MapProduct).ToArray();
        // Trust arrives as a string, and any value other than the three known ones, null included,
        // is shown as NotConfigured.
        return new(products, snapshot.Trust switch
        {
            "Verified" => StudioCatalogTrust.Verified,
            "Offline" => StudioCatalogTrust.Offline,
            "Rejected" => StudioCatalogTrust.Rejected,
            _ => StudioCatalogTrust.NotConfigured,
        }, snapshot.SourceLabel, snapshot.CheckedAt, snapshot.MessageEs, snapshot.MessageEn);
    }

    private static StudioProductSnapshot MapProduct(ManagedProduct product)
    {
        ProductDefinition d = product.Definition;
        ProductInstallation? i = product.Installation;
        MsiRelease? r = product.Release;
        // Without an installation record, web-only products still report Web and all others report
        // None.
        StudioInstallationKind kind = i?.Kind switch
        {
            InstallationKind.Msi => StudioInstallationKind.Msi,
            InstallationKind.Portable => StudioInstallationKind.Portable,
            InstallationKind.Web => StudioInstallationKind.Web,
            _ => d.WebOnly ? StudioInstallationKind.Web : StudioInstallationKind.None,
        };
        string? installedVersion = i?.Version;
        string? directory = i?.Directory;
        // The studio itself may have no installation record, so it reports its own running build
        // as a portable install in the app's base directory.
        if (d.Id == "studio" && installedVersion is null)
        {
            // Build metadata after '+' is dropped, so "2.1.0+abc123" becomes "2.1.0"; if the
            // attribute is absent, the assembly version is cut to three parts.
            installedVersion = typeof(CoreStudioBackend).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
                ?? typeof(CoreStudioBackend).Assembly.GetName().Version?.ToString(3);
            directory = AppContext.BaseDirectory;
            kind = StudioInstallationKind.Portable;
        }
        // Order sets precedence: an announced-only product stays Announced even when installable,
        // and an installed product with an update shows UpdateAvailable, not Installed.
        StudioProductState state = d.AnnouncedOnly ? StudioProductState.Announced
            : product.CanUpdate ? StudioProductState.UpdateAvailable
            : installedVersion is not null ? StudioProductState.Installed
            : product.CanInstall || d.WebOnly ? StudioProductState.Available
            : StudioProductState.Announced;

        // Open is never offered for the studio itself, and release notes, when present, are
        // appended to the product message in each language.
        return new StudioProductSnapshot(
            d.Id, d.Name, d.DescriptionEs, d.DescriptionEn, installedVersion, r?.Version, r?.Bytes, r?.ReleasedUtc,
            state, product.CanInstall, product.CanUpdate, product.CanOpen && d.Id != "studio", product.CanUninstall,
            d.DetailsUrl, null, string.IsNullOrWhiteSpace(r?.NotesEs) ? product.MessageEs : product.MessageEs + "\n\nNovedades: " + r!.NotesEs,
            string.IsNullOrWhiteSpace(r?.NotesEn) ? product.MessageEn : product.MessageEn + "\n\nRelease notes: " + r!.NotesEn, directory,
            r is null ? null : "MSI · SHA256 " + r.Sha256, kind);
    }

    public Task ExecuteAsync(string productId, StudioAction action, IProgress<StudioOperationProgress> progress, CancellationToken cancellationToken)
    {
        // An unknown action throws here, synchronously, before any work is queued.
        ManagedAction managed = action switch
        {
            StudioAction.Install => ManagedAction.Install,
            StudioAction.Update => ManagedAction.Update,
            StudioAction.Open => ManagedAction.Open,
            StudioAction.Uninstall => ManagedAction.Uninstall,
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };
        return Task.Run(() => _manager.ExecuteAsync(productId, managed, new ProgressBridge(progress), cancellationToken), cancellationToken);
    }

    public Task ImportCatalogAsync(string path, CancellationToken cancellationToken) =>
        Task.Run(() => _manager.ImportCatalogAsync(path, cancellationToken), cancellationToken);
    public void Dispose() => _manager.Dispose();

    /// <summary>
    /// Converts each core progress report to the app's type and passes it on at once.
    /// </summary>
    private sealed class ProgressBridge : IProgress<OperationProgress>
    {
        private readonly IProgress<StudioOperationProgress> _target;
        public ProgressBridge(IProgress<StudioOperationProgress> target) { _target = target; }
        public void Report(OperationProgress value)
        {
            // Stage names are matched case-insensitively, and any unrecognized stage is shown as
            // Checking.
            StudioOperationStage stage = value.Stage.ToLowerInvariant() switch
            {
                "downloading" => StudioOperationStage.Downloading,
                "verifying" => StudioOperationStage.Verifying,
                "installing" => StudioOperationStage.Installing,
                "removing" => StudioOperationStage.Removing,
                "completed" => StudioOperationStage.Completed,
                "cancelled" => StudioOperationStage.Cancelled,
                "failed" => StudioOperationStage.Failed,
                _ => StudioOperationStage.Checking,
            };
            _target.Report(new StudioOperationProgress(stage, value.Percentage, value.ReceivedBytes, value.TotalBytes, value.Message));
        }
    }
}
