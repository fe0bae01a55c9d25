/*
 * Turns one product snapshot into the text, colours and button states of a Spanish/English product
 * card. Three setters replace an input (the snapshot, the global busy flag, the catalog mutation
 * policy), and each raises one change notification for every property. An operation runs as
 * StartOperation, any number of Report calls, then EndOperation. The fields it leaves behind let
 * SetLanguage rebuild the progress line in the new language. StudioStrings picks the language and
 * formats byte sizes, and the backend interface and enums describe the calls and states involved.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeTor.Studio.App;

/// <summary>
/// Starts in Spanish; SetLanguage switches to English only for the exact value "en".
/// </summary>
public sealed class StudioProductViewModel : INotifyPropertyChanged
{
    private StudioProductSnapshot snapshot;
    private bool busy;
    private bool globalBusy;
    private bool operationFailed;
    /// <summary>
    /// Null means the progress is unknown, which shows an indeterminate bar while busy.
    /// </summary>
    private double? percentage;
    /// <summary>
    /// Kept so SetLanguage can re-run Report in the new language, and so ProgressLabel can read the
    /// byte counts.
    /// </summary>
    private StudioOperationProgress? lastProgress;
    /// <summary>
    /// Error and cancellation outlive EndOperation until the next StartOperation, and SetLanguage
    /// gives them priority over the last progress.
    /// </summary>
    private string? lastError;
    private bool lastCancelled;
    private string language = "es";
    /// <summary>
    /// Gates only Install and Update in PrimaryEnabled; Open and Uninstall ignore it.
    /// </summary>
    private bool catalogMutationsAllowed = true;
    /// <summary>
    /// Non-empty text keeps the progress area visible after busy ends, so the final result stays on
    /// screen.
    /// </summary>
    private string operationText = "";

    public StudioProductViewModel(StudioProductSnapshot snapshot)
    {
        this.snapshot = snapshot;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public StudioProductSnapshot Snapshot => snapshot;
    public string Id => snapshot.Id;
    public string Name => snapshot.Name;
    public string Description => StudioStrings.Text(
        language, snapshot.SummaryEs, snapshot.SummaryEn);
    public string InstalledVersion => snapshot.InstalledVersion ?? "—";
    public string LatestVersion => snapshot.LatestVersion ?? "—";
    /// <summary>
    /// Installed "1.2" and latest "1.3" give "1.2 → 1.3". Equal or missing versions give latest,
    /// else installed, else the not-published text.
    /// </summary>
    public string VersionLabel => snapshot.InstalledVersion is not null &&
        snapshot.LatestVersion is not null &&
        !string.Equals(snapshot.InstalledVersion, snapshot.LatestVersion, StringComparison.Ordinal)
        ? snapshot.InstalledVersion + " → " + snapshot.LatestVersion
        : snapshot.LatestVersion ?? snapshot.InstalledVersion
          ?? StudioStrings.Text(language, "Versión no publicada", "Version not published");
    /// <summary>
    /// Matches the whole id, ignoring case; unknown ids fall back to the suite icon.
    /// </summary>
    public string Icon => Id.ToLowerInvariant() switch
    {
        "resinatonce" => "Assets/Resin.png",
        "prime" => "Assets/Prime.png",
        "academy" => "Assets/Academy.png",
        "legacy-original" => "Assets/LegacyOriginal.png",
        "legacy" => "Assets/Legacy.png",
        "continuum" => "Assets/Continuum.png",
        "studio" => "Assets/Studio.png",
        _ => "Assets/Suite.png"
    };
    /// <summary>
    /// Substring tests run in order, so an id containing both "resin" and "prime" takes the first
    /// colour. "legacy-original" is compared exactly and case-sensitively.
    /// </summary>
    public string Accent =>
        Id.Contains("resin", StringComparison.OrdinalIgnoreCase) ? "#007F83" :
        Id.Contains("prime", StringComparison.OrdinalIgnoreCase) ? "#B66A00" :
        Id.Contains("academy", StringComparison.OrdinalIgnoreCase) ? "#6950B8" :
        Id == "legacy-original" ? "#007F83" :
        "#1E668C";
    public bool IsInstalled => snapshot.InstalledVersion is not null;
    public bool HasUpdate => snapshot.State == StudioProductState.UpdateAvailable;
    public bool IsBusy => busy;
    public bool IsNotBusy => !busy;
    public bool IsIndeterminate => busy && percentage is null;
    public bool ShowProgress => busy || operationText.Length > 0;
    public double Percentage => percentage ?? 0;
    /// <summary>
    /// Percentage 42.6 and text "Downloading" give "Downloading · 43 %". Byte counts are appended
    /// only while downloading with received ≥ 0 and total &gt; 0: 1 500 000 of 3 000 000 in English
    /// adds " · 1.5 MB / 3.0 MB".
    /// </summary>
    public string ProgressLabel => (percentage is null
        ? operationText
        : operationText + " · " + percentage.Value.ToString("0") + " %")
        + (lastProgress?.Stage == StudioOperationStage.Downloading &&
           lastProgress.ReceivedBytes is >= 0 &&
           lastProgress.TotalBytes is > 0
            ? " · " + StudioStrings.Bytes(lastProgress.ReceivedBytes, language) +
              " / " + StudioStrings.Bytes(lastProgress.TotalBytes, language)
            : "");
    /// <summary>
    /// Stays red while operationFailed is set, even after the operation ends.
    /// </summary>
    public string ProgressColor => operationFailed ? "#B23940" : Accent;
    /// <summary>
    /// Available splits into web service versus installable; Installed splits by installation kind;
    /// Announced and Unknown fall to the unconfirmed text.
    /// </summary>
    public string StateText => snapshot.State switch
    {
        StudioProductState.Available => snapshot.InstallationKind == StudioInstallationKind.Web
            ? StudioStrings.Text(language, "SERVICIO ONLINE", "ONLINE SERVICE")
            : StudioStrings.Text(
                language, "DISPONIBLE PARA INSTALAR", "AVAILABLE TO INSTALL"),
        StudioProductState.Installed => snapshot.InstallationKind switch
        {
            StudioInstallationKind.Portable => StudioStrings.Text(
                language, "PORTABLE LOCAL", "LOCAL PORTABLE"),
            StudioInstallationKind.Unconfirmed => StudioStrings.Text(
                language, "REGISTRO SIN VERIFICAR", "UNVERIFIED REGISTRATION"),
            _ => StudioStrings.Text(language, "INSTALADA", "INSTALLED")
        },
        StudioProductState.UpdateAvailable => StudioStrings.Text(
            language, "ACTUALIZACIÓN DISPONIBLE", "UPDATE AVAILABLE"),
        StudioProductState.Blocked => StudioStrings.Text(
            language, "REVISIÓN NECESARIA", "REVIEW REQUIRED"),
        StudioProductState.Unavailable => StudioStrings.Text(
            language, "PAQUETE NO DISPONIBLE", "PACKAGE UNAVAILABLE"),
        _ => StudioStrings.Text(language, "ESTADO SIN CONFIRMAR", "STATUS UNCONFIRMED")
    };
    /// <summary>
    /// Blocked is checked before UpdateAvailable; every other state uses the product accent.
    /// </summary>
    public string StateColor => snapshot.State == StudioProductState.Blocked
        ? "#B23940"
        : snapshot.State == StudioProductState.UpdateAvailable ? "#A46507" : Accent;
    public string StateBackground => snapshot.State == StudioProductState.Blocked
        ? "#FCEDEF"
        : snapshot.State == StudioProductState.UpdateAvailable ? "#FFF5DF" : "#EAF4F6";
    /// <summary>
    /// Each language falls back to the other's message; with both null the result is empty, so
    /// HasMessage is false.
    /// </summary>
    public string Message => StudioStrings.Text(
        language,
        snapshot.MessageEs ?? snapshot.MessageEn ?? "",
        snapshot.MessageEn ?? snapshot.MessageEs ?? "");
    public bool HasMessage => Message.Length > 0;
    public string SizeText => StudioStrings.Bytes(snapshot.DownloadBytes, language);
    /// <summary>
    /// Formats as day, abbreviated month and four-digit year, using the English (UK) or Spanish
    /// culture to match the language.
    /// </summary>
    public string ReleasedText => snapshot.ReleasedAt is null
        ? StudioStrings.Text(language, "Fecha no publicada", "Date not published")
        : StudioStrings.Text(language, "Publicada: ", "Released: ") +
            snapshot.ReleasedAt.Value.ToString(
                "d MMM yyyy",
                CultureInfo.GetCultureInfo(language == "en" ? "en-GB" : "es-ES"));
    /// <summary>
    /// Priority: "studio" with nothing to open, install or update reads as running; then update,
    /// install, open, and otherwise unavailable.
    /// </summary>
    public string PrimaryText =>
        Id == "studio" && !snapshot.CanOpen && !snapshot.CanInstall && !snapshot.CanUpdate
            ? StudioStrings.Text(language, "En ejecución", "Running")
        : HasUpdate ? StudioStrings.Text(language, "Actualizar", "Update") :
          snapshot.CanInstall
              ? StudioStrings.Text(language, "Instalar", "Install")
              : (snapshot.CanOpen
                    ? StudioStrings.Text(language, "Abrir", "Open")
                    : StudioStrings.Text(language, "No disponible", "Unavailable"));
    /// <summary>
    /// Follows the same branches as PrimaryAction. Update needs CanUpdate and allowed mutations,
    /// install needs allowed mutations, and open needs CanOpen. Either busy flag disables it.
    /// </summary>
    public bool PrimaryEnabled => !busy && !globalBusy
        && (HasUpdate
            ? snapshot.CanUpdate && catalogMutationsAllowed
            : !snapshot.CanInstall
                ? snapshot.CanOpen
                : catalogMutationsAllowed);
    /// <summary>
    /// Falls to Open even when the snapshot cannot open; PrimaryEnabled is then false.
    /// </summary>
    public StudioAction PrimaryAction =>
        HasUpdate ? StudioAction.Update :
        snapshot.CanInstall ? StudioAction.Install : StudioAction.Open;
    /// <summary>
    /// Blocked by this card's operation or by the global busy flag, like the primary button.
    /// </summary>
    public bool CanOpen => !busy && !globalBusy && snapshot.CanOpen;
    public bool CanUninstall => !busy && !globalBusy && snapshot.CanUninstall;
    public string OpenText => StudioStrings.Text(language, "Abrir", "Open");
    public string DetailsText => StudioStrings.Text(language, "Detalles", "Details");
    public string RemoveText => StudioStrings.Text(language, "Desinstalar", "Uninstall");
    public string ActionTooltip => Message.Length > 0
        ? Message
        : StudioStrings.Text(
            language, "Gestionar únicamente esta aplicación", "Manage this application only");

    /// <summary>
    /// Replaces the whole snapshot but leaves the progress and error state as it was.
    /// </summary>
    public void UpdateSnapshot(StudioProductSnapshot value)
    {
        snapshot = value;
        NotifyAll();
    }

    /// <summary>
    /// Disables actions on this card without showing a progress bar on it.
    /// </summary>
    public void SetGlobalBusy(bool value)
    {
        globalBusy = value;
        NotifyAll();
    }

    public void SetCatalogMutationPolicy(bool allowed)
    {
        catalogMutationsAllowed = allowed;
        NotifyAll();
    }

    /// <summary>
    /// Rebuild priority: error, then cancellation, then last progress, then "Preparing" while busy.
    /// With none of these, the existing text is kept.
    /// </summary>
    public void SetLanguage(string value)
    {
        language = value;
        if (lastError is not null)
            operationText = StudioStrings.Text(
                language, "No completada: ", "Not completed: ") + lastError;
        else if (lastCancelled)
            operationText = StudioStrings.Text(
                language,
                "Cancelada; se volverá a comprobar el estado",
                "Cancelled; status will be checked again");
        else if (lastProgress is not null)
        {
            // Report sends its own notification, hence the early return.
            Report(lastProgress);
            return;
        }
        else if (busy)
            operationText = StudioStrings.Text(language, "Preparando", "Preparing");
        NotifyAll();
    }

    /// <summary>
    /// Clears every trace of the previous operation, so an old error or progress cannot leak into
    /// this one. The null percentage starts an indeterminate bar.
    /// </summary>
    public void StartOperation()
    {
        busy = true;
        operationFailed = false;
        percentage = null;
        lastProgress = null;
        lastError = null;
        lastCancelled = false;
        operationText = StudioStrings.Text(language, "Preparando", "Preparing");
        NotifyAll();
    }

    public void Report(StudioOperationProgress progress)
    {
        lastProgress = progress;
        // A missing, NaN or infinite value becomes null, which is indeterminate. Finite values are
        // clamped, so 130 becomes 100 and −5 becomes 0.
        percentage = progress.Percentage is { } value && double.IsFinite(value)
            ? Math.Clamp(value, 0, 100)
            : null;
        var stage = progress.Stage switch
        {
            StudioOperationStage.Checking => StudioStrings.Text(language, "Comprobando", "Checking"),
            StudioOperationStage.Downloading => StudioStrings.Text(
                language, "Descargando", "Downloading"),
            StudioOperationStage.Verifying => StudioStrings.Text(
                language, "Verificando el paquete", "Verifying package"),
            StudioOperationStage.Installing => StudioStrings.Text(
                language, "Instalando", "Installing"),
            StudioOperationStage.Removing => StudioStrings.Text(
                language, "Desinstalando", "Uninstalling"),
            StudioOperationStage.Completed => StudioStrings.Text(
                language, "Operación terminada", "Operation completed"),
            StudioOperationStage.Cancelled => StudioStrings.Text(
                language, "Cancelada; comprobar estado", "Cancelled; check status"),
            _ => StudioStrings.Text(
                language, "Operación no completada", "Operation not completed")
        };
        // The backend message, when present, follows the localized stage name.
        operationText = string.IsNullOrEmpty(progress.Message)
            ? stage
            : stage + " · " + progress.Message;
        // A Failed stage turns the bar red; any later report of another stage clears it.
        operationFailed = progress.Stage == StudioOperationStage.Failed;
        NotifyAll();
    }

    /// <summary>
    /// An error takes priority over cancellation. On plain success after reports, the last progress
    /// text stays, and percentage and operationFailed are left unchanged.
    /// </summary>
    public void EndOperation(string? error = null, bool cancelled = false)
    {
        busy = false;
        lastError = error;
        lastCancelled = cancelled;
        if (error is not null)
        {
            operationFailed = true;
            operationText = StudioStrings.Text(
                language, "No completada: ", "Not completed: ") + error;
        }
        else if (cancelled)
            operationText = StudioStrings.Text(
                language,
                "Cancelada; se volverá a comprobar el estado",
                "Cancelled; status will be checked again");
        else if (lastProgress is null)
            operationText = StudioStrings.Text(
                language, "Operación terminada", "Operation completed");
        NotifyAll();
    }

    /// <summary>
    /// A null property name tells bindings that every property may have changed.
    /// </summary>
    private void NotifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}

public static class StudioStrings
{
    /// <summary>
    /// Any language other than exactly "en", including null or "EN", yields Spanish.
    /// </summary>
    public static string Text(string language, string es, string en) =>
        language == "en" ? en : es;

    /// <summary>
    /// Uses decimal units. In English, 999 gives "999 B" and 1 234 567 gives "1.2 MB"; Spanish
    /// gives "1,2 MB". Null or negative sizes give the not-published text.
    /// </summary>
    public static string Bytes(long? value, string language)
    {
        if (value is null or < 0)
            return Text(language, "Tamaño no publicado", "Size not published");
        var culture = CultureInfo.GetCultureInfo(language == "en" ? "en-GB" : "es-ES");
        return value.Value >= 1_000_000_000
            ? (value.Value / 1_000_000_000.0).ToString("0.00", culture) + " GB"
            : value.Value >= 1_000_000
                ? (value.Value / 1_000_000.0).ToString("0.0", culture) + " MB"
                : value.Value >= 1_000
                    ? (value.Value / 1_000.0).ToString("0.0", culture) + " KB"
                    : value.Value.ToString(culture) + " B";
    }
}

/// <summary>
/// Refreshes the catalog, runs one action on one product while reporting progress, and imports a
/// catalog from a path. Every call takes a cancellation token.
/// </summary>
public interface IStudioBackend
{
    Task<StudioCatalogSnapshot> RefreshAsync(CancellationToken cancellationToken);
    Task ExecuteAsync(
        string productId,
        StudioAction action,
        IProgress<StudioOperationProgress> progress,
        CancellationToken cancellationToken);
    Task ImportCatalogAsync(string path, CancellationToken cancellationToken);
}

public enum StudioFilter { All, Local, Updates, Available }
public enum StudioSort { Name, Status, Recent }
public enum StudioAction { Install, Update, Open, Uninstall }
public enum StudioCatalogTrust { NotConfigured, Verified, LocalVerified, Offline, Rejected }
public enum StudioInstallationKind { None, Msi, Portable, Web, Unconfirmed }
/// <summary>
/// Report maps each stage to a label; Failed uses the fallback label and is the only stage that
/// turns the bar red.
/// </summary>
public enum StudioOperationStage
{
    Checking,
    Downloading,
    Verifying,
    Installing,
    Removing,
    Completed,
    Cancelled,
    Failed
}
public enum StudioProductState { Unknown, Available, Installed, UpdateAvailable, Unavailable, Blocked, Announced }
