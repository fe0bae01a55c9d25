using System.Runtime.CompilerServices;
using PelbeTor.Studio.Core;
namespace PelbeTor.Studio.App;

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
