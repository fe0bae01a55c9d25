using System.Runtime.CompilerServices;
using PelbeTor.Studio.Core;
namespace PelbeTor.Studio.App;

/// <summary>
/// Presenter-facing state. Badges and actions are pure functions of these facts; translations are
/// text only and never encode behavior.
/// </summary>
public enum StudioProductState
{
    /// <summary>
    /// The presenter derives badges and available actions from this value together with the Can*
    /// flags on each snapshot.
    /// </summary>
    NotInstalled,
    Checking,
    Current,
    UpdateAvailable,
    InstallPending,
    RebootRequired,
    Failed,
    Unavailable,
    Unknown,
}

/// <summary>
/// Where the product would come from. Disabled is a distinct state, not a transient progress state,
/// so the UI explains why no action is available instead of leaving a spinner running.
/// </summary>
public enum StudioCatalogTrust
{
    Trusted,
    Disabled,
    Untrusted,
}

/// <summary>
/// Stages a managed operation reports through IProgress; CompletedPending and Completed are
/// distinct values, so a caller can tell a finished step that still awaits something from a fully
/// completed one.
/// </summary>
public enum StudioOperationStage
{
    Checking,
    Downloading,
    Verifying,
    Launching,
    Waiting,
    CompletedPending,
    Completed,
    Failed,
}

/// <summary>An immutable, self-contained row for one installable product.</summary>
public sealed record StudioProductSnapshot(
    string Id,
    string Name,
    string SummaryEs,
    string SummaryEn,
    string InstalledVersion,
    string LatestVersion,
    long? DownloadBytes,
    DateTimeOffset? ReleasedAt,
    StudioProductState State,
    bool CanInstall,
    bool CanUpdate,
    bool CanOpen,
    bool CanUninstall,
    string? DetailsUrl = null,
    string? ReleaseNotesUrl = null,
    string? MessageEs = null,
    string? MessageEn = null,
    string? InstalledPath = null,
    string? SourceLabel = null,
    StudioInstallationKind InstallationKind = StudioInstallationKind.None);

/// <summary>
/// Immutable repository state. Untrusted/disabled catalogs still carry already-installed products so
/// users can keep launching local installations while no install/update action is offered.
/// </summary>
public sealed record StudioCatalogSnapshot(
    IReadOnlyList<StudioProductSnapshot> Products,
    StudioCatalogTrust Trust,
    string SourceLabel,
    DateTimeOffset? CheckedAt = null,
    string? MessageEs = null,
    string? MessageEn = null);

/// <summary>
/// Observable progress for a long-running managed operation. Network percentages are optional because
/// the manifest does not require servers to report a Content-Length.
/// </summary>
public sealed record StudioOperationProgress(
    StudioOperationStage Stage,
    double? Percentage = null,
    long? ReceivedBytes = null,
    long? TotalBytes = null,
    string? Message = null);

/// <summary>
/// Console boundary between the presenter and PelbeTor.Studio.Core.
/// </summary>
public interface IStudioBackend
{
    /// <summary>
    /// Returns a complete catalog snapshot rather than deltas, so the presenter can replace its
    /// rows wholesale after each refresh.
    /// </summary>
    Task<StudioCatalogSnapshot> RefreshAsync(
        IProgress<StudioOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Install, update and uninstall return their final progress record, so the outcome, including
    /// Failed, arrives as a value the caller can show like any intermediate report.
    /// </summary>
    Task<StudioOperationProgress> InstallAsync(
        string productId,
        IProgress<StudioOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<StudioOperationProgress> UpdateAsync(
        string productId,
        IProgress<StudioOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Open takes no progress sink and so reports only its final result.
    /// </summary>
    Task<StudioOperationProgress> OpenAsync(
        string productId,
        CancellationToken cancellationToken = default);

    Task<StudioOperationProgress> UninstallAsync(
        string productId,
        IProgress<StudioOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
