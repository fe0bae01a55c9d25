/*
 * Drives the Studio window: it keeps the catalog snapshot from the backend, wraps each product in
 * a view model, and shows a filtered and sorted copy of them in VisibleProducts. Check, import,
 * per-product actions and update-all all run inside one busy period. BeginBusy creates a
 * cancellation source and locks every product, and EndBusy releases both in a finally block. After
 * each action the catalog is fetched again through ApplyCatalog, so the shown state comes from the
 * backend and not from the action's own result. Every state change goes through NotifyAll, which
 * re-raises all bindings and re-evaluates the three commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeTor.Studio.App;

/// <summary>
/// Holds the whole product list plus a filtered view of it. Bilingual text is produced on demand by
/// Tr, so a language switch needs no stored strings to be rebuilt.
/// </summary>
public sealed class StudioMainViewModel : INotifyPropertyChanged
{
    private readonly IStudioBackend backend;
    /// <summary>
    /// Full product set, in the order of the last applied snapshot; VisibleProducts is derived from
    /// it by RebuildVisible.
    /// </summary>
    private readonly List<StudioProductViewModel> products = [];
    /// <summary>
    /// Exists only between BeginBusy and EndBusy, which is why commands and operations dereference
    /// it with ! only while busy.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Stays null until the first successful refresh, and while it is null no install or update is
    /// allowed.
    /// </summary>
    private StudioCatalogSnapshot? catalog;
    private StudioFilter filter;
    private StudioSort sort;
    private bool busy;
    private bool listMode;
    private bool statusError;
    /// <summary>
    /// Always "es" or "en", because the Language setter normalizes every other value.
    /// </summary>
    private string language = "es";
    private string search = "";
    /// <summary>
    /// Both language versions of the status are kept, so Status can re-render in the other language
    /// after a switch without the message being set again.
    /// </summary>
    private string statusEs = "";
    private string statusEn = "";
    /// <summary>
    /// Comes from progress reports during a product action; null when idle and after each action
    /// finishes.
    /// </summary>
    private StudioOperationStage? stage;
    public event PropertyChangedEventHandler? PropertyChanged;
    public ObservableCollection<StudioProductViewModel> VisibleProducts { get; } = [];
    /// <summary>
    /// The can-execute lambdas are only read again when NotifyAll calls Refresh on each command.
    /// Cancel only signals the token; the running operation has to observe it.
    /// </summary>
    public StudioMainViewModel(IStudioBackend backend) { this.backend = backend; RefreshCommand = new(RefreshAsync, () => !busy); UpdateAllCommand = new(UpdateAllAsync, () => CanUpdateAll); CancelCommand = new(() => operation?.Cancel(), () => CanCancel); }
    /// <summary>
    /// When this is unset, install, update, uninstall and update-all never run, because
    /// confirmation counts as refused; Open does not ask.
    /// </summary>
    public Func<StudioConfirmation, Task<bool>>? ConfirmAsync { get; set; }
    public StudioAsyncCommand RefreshCommand { get; }
    public StudioAsyncCommand UpdateAllCommand { get; }
    public StudioCommand CancelCommand { get; }
    /// <summary>
    /// Any value other than "en", for example "fr" or null, becomes "es". The list is then rebuilt,
    /// so search and name ordering run against each product's text in the new language.
    /// </summary>
    public string Language { get => language; set { var normalized = value == "en" ? "en" : "es"; if (language == normalized) return; language = normalized; foreach (var p in products) p.SetLanguage(language); RebuildVisible(); NotifyAll(); } }
    /// <summary>
    /// A null value is stored as empty, and an empty or whitespace search matches every product.
    /// </summary>
    public string Search { get => search; set { search = value ?? ""; RebuildVisible(); NotifyAll(); } }
    public StudioFilter Filter { get => filter; set { filter = value; RebuildVisible(); NotifyAll(); } }
    public StudioSort Sort { get => sort; set { sort = value; RebuildVisible(); NotifyAll(); } }
    /// <summary>
    /// Changes only the layout, so the visible list is not rebuilt.
    /// </summary>
    public bool IsListMode { get => listMode; set { listMode = value; NotifyAll(); } }
    public bool IsGridMode => !listMode;
    public bool IsBusy => busy;
    /// <summary>
    /// Cancelling is offered only while a token exists and has not been cancelled yet. It is hidden
    /// during Installing and Removing, when Windows Installer is working and stopping partway
    /// is not offered.
    /// </summary>
    public bool CanCancel => busy && operation is not null && !operation.IsCancellationRequested && stage is not (StudioOperationStage.Installing or StudioOperationStage.Removing);
    /// <summary>
    /// The or belongs to the pattern, so this reads as busy &amp;&amp; (stage is Installing or
    /// Removing).
    /// </summary>
    public bool IsInstallerRunning => busy && stage is StudioOperationStage.Installing or StudioOperationStage.Removing; public bool IsIdle => !busy; public bool HasProducts => VisibleProducts.Count > 0; public bool NoProducts => !busy && VisibleProducts.Count == 0; public bool IsInitialLoading => busy && products.Count == 0;
    /// <summary>
    /// The counts run over every product, not only the visible ones. AvailableCount uses the same
    /// rule as the Available filter in RebuildVisible.
    /// </summary>
    public bool HasStatus => Status.Length > 0; public string Status => Tr(statusEs, statusEn); public bool StatusError => statusError; public int LocalCount => products.Count(p => p.IsInstalled); public int UpdateCount => products.Count(p => p.HasUpdate); public int AvailableCount => products.Count(p => !p.IsInstalled && p.Snapshot.CanInstall); public int ProductCount => products.Count;
    /// <summary>
    /// Every trust level except Rejected permits changes, including Offline and unconfigured
    /// catalogs.
    /// </summary>
    private bool CatalogAllowsMutations => catalog is not null && catalog.Trust != StudioCatalogTrust.Rejected;
    public bool CanUpdateAll => !busy && CatalogAllowsMutations && products.Any(p => p.HasUpdate && p.Snapshot.CanUpdate);
    public string Tr(string es, string en) => StudioStrings.Text(language, es, en);
    /// <summary>
    /// UpdateAllLabel adds the pending count, for example "Update all (3)", and adds nothing at
    /// zero.
    /// </summary>
    public string Title => Tr("Tu laboratorio, conectado", "Your laboratory, connected"); public string Subtitle => Tr("Descubre, abre y mantén al día las aplicaciones PelbeTor.", "Discover, launch and keep your PelbeTor applications up to date."); public string AppsLabel => Tr("Aplicaciones", "Applications"); public string AllLabel => Tr("Toda la suite", "The whole suite"); public string LocalLabel => Tr("En este equipo", "On this computer"); public string UpdatesLabel => Tr("Actualizaciones", "Updates"); public string AvailableLabel => Tr("Para instalar", "To install"); public string SourceLabel => Tr("Origen del catálogo", "Catalog source"); public string RefreshLabel => Tr("Buscar actualizaciones", "Check for updates"); public string ImportLabel => Tr("Abrir catálogo / MSI…", "Open catalog / MSI…"); public string UpdateAllLabel => Tr("Actualizar todas", "Update all") + (UpdateCount > 0 ? " (" + UpdateCount + ")" : ""); public string CancelLabel => Tr("Cancelar descarga", "Cancel download");
    public string SearchLabel => Tr("Buscar aplicaciones", "Search applications"); public string SortLabel => Tr("Ordenar", "Sort"); public string NameSortLabel => Tr("Nombre (A-Z)", "Name (A-Z)"); public string StatusSortLabel => Tr("Estado", "Status"); public string RecentSortLabel => Tr("Más recientes", "Newest first"); public string GridLabel => Tr("Cuadrícula", "Grid"); public string ListLabel => Tr("Lista", "List");
    /// <summary>
    /// CatalogSource swaps the built-in local source label for a translated phrase, shows any other
    /// label unchanged, and shows "Not checked" when there is no catalog or no label.
    /// </summary>
    public string HelpLabel => Tr("Primeros pasos y ayuda", "Getting started and help"); public string MoleculeLibraryLabel => Tr("Biblioteca molecular ↗", "Molecular library ↗"); public string LegacyTraceTooltip => Tr("Abrir la descarga oficial de Legacy Trace para Windows", "Open the official Legacy Trace download for Windows"); public string CountLabel => Tr($"{VisibleProducts.Count} de {ProductCount} aplicaciones", $"{VisibleProducts.Count} of {ProductCount} applications"); public string EmptyTitle => Tr("No hay aplicaciones que mostrar", "No applications to show"); public string EmptyText => Tr("Cambia la búsqueda o el filtro. Si falta el catálogo, comprueba su origen o abre uno firmado.", "Change the search or filter. If the catalog is missing, check its source or open a signed catalog."); public string InitialLoadingTitle => Tr("Preparando tu suite", "Preparing your suite"); public string InitialLoadingText => Tr("Comprobando el catálogo y las aplicaciones locales. No se instala ni modifica ningún programa durante esta búsqueda.", "Checking the catalog and local applications. This search does not install or modify any software."); public string ProtectionTitle => Tr("Tus datos permanecen separados", "Your data stays separate"); public string ProtectionText => Tr("Studio gestiona aplicaciones. No recalcula mapas ni elimina tus proyectos, resultados o revisiones.", "Studio manages applications. It does not recalculate maps or delete your projects, results or revisions."); public string CatalogSource => catalog?.SourceLabel switch { "Catálogo local / Included catalog" => Tr("Catálogo local incluido", "Included local catalog"), { } v => v, _ => Tr("Sin comprobar", "Not checked") };
    public string CatalogState => catalog?.Trust switch { StudioCatalogTrust.Verified => Tr("CATÁLOGO FIRMADO VERIFICADO", "SIGNED CATALOG VERIFIED"), StudioCatalogTrust.LocalVerified => Tr("CATÁLOGO LOCAL VERIFICADO", "LOCAL CATALOG VERIFIED"), StudioCatalogTrust.Offline => Tr("SIN CONEXIÓN", "OFFLINE"), StudioCatalogTrust.Rejected => Tr("CATÁLOGO RECHAZADO", "CATALOG REJECTED"), _ => Tr("ACTUALIZACIONES ONLINE SIN CONFIGURAR", "ONLINE UPDATES NOT CONFIGURED") };
    /// <summary>
    /// Each language falls back to the other language's message, and then to an empty string.
    /// </summary>
    public string CatalogMessage => catalog is null ? Tr("Comprueba el catálogo para conocer el estado de la suite.", "Check the catalog to discover the suite status.") : Tr(catalog.MessageEs ?? catalog.MessageEn ?? "", catalog.MessageEn ?? catalog.MessageEs ?? "");
    /// <summary>
    /// Only Rejected and Verified get their own colors; LocalVerified, Offline and unconfigured
    /// share the third one.
    /// </summary>
    public string CatalogColor => catalog?.Trust == StudioCatalogTrust.Rejected ? "#B23940" : catalog?.Trust == StudioCatalogTrust.Verified ? "#007F83" : "#64788D";
    /// <summary>
    /// The culture follows the language, so the month abbreviation matches the rest of the text;
    /// the time is shown in local time.
    /// </summary>
    public string CheckedText => catalog?.CheckedAt is { } d ? Tr("Última comprobación: ", "Last checked: ") + d.ToLocalTime().ToString("dd MMM yyyy · HH:mm", CultureInfo.GetCultureInfo(language == "en" ? "en-GB" : "es-ES")) : Tr("Todavía no comprobado", "Not checked yet");
    /// <summary>
    /// A rejected catalog is still applied so its state can be shown, but the status is flagged as
    /// an error. On cancel or failure ApplyCatalog is never reached, so the previous products stay
    /// on screen.
    /// </summary>
    public async Task RefreshAsync() { if (busy) return; BeginBusy(StudioOperationStage.Checking); try { ApplyCatalog(await backend.RefreshAsync(operation!.Token)); SetStatus(catalog?.Trust == StudioCatalogTrust.Rejected ? "El catálogo no supera la verificación. No se habilitan instalaciones desde ese origen." : "Comprobación terminada. Las acciones disponibles se indican en cada aplicación.", catalog?.Trust == StudioCatalogTrust.Rejected ? "The catalog did not pass verification. Installations from that source remain disabled." : "Check completed. Available actions are shown for each application.", catalog?.Trust == StudioCatalogTrust.Rejected); } catch (OperationCanceledException) { SetStatus("Comprobación cancelada. El estado anterior se conserva.", "Check cancelled. The previous state is retained."); } catch (Exception ex) { SetStatus("No se pudo comprobar el catálogo: " + ex.Message, "Could not check the catalog: " + ex.Message, true); } finally { EndBusy(); } }
    /// <summary>
    /// The import and the refresh after it share one token, so a cancel during either step ends the
    /// whole open. A duplicate-id snapshot thrown by ApplyCatalog shows up here as "Catalog not
    /// accepted".
    /// </summary>
    public async Task ImportCatalogAsync(string path) { if (busy) return; BeginBusy(StudioOperationStage.Checking); try { await backend.ImportCatalogAsync(path, operation!.Token); ApplyCatalog(await backend.RefreshAsync(operation.Token)); SetStatus("Catálogo comprobado. Ninguna aplicación se instala automáticamente al abrirlo.", "Catalog checked. Opening it never installs an application automatically."); } catch (OperationCanceledException) { SetStatus("Apertura cancelada.", "Open cancelled."); } catch (Exception ex) { SetStatus("Catálogo no aceptado: " + ex.Message, "Catalog not accepted: " + ex.Message, true); } finally { EndBusy(); } }
    /// <summary>
    /// The `is Install or Update` pattern means the catalog policy blocks only installs and
    /// updates; Open and Uninstall ignore it. Uninstall starts in Removing, so Cancel is hidden
    /// from the start. Every other action starts in Checking.
    /// </summary>
    public async Task RunProductAsync(StudioProductViewModel product, StudioAction action) { if (busy || !products.Contains(product) || !Allowed(product.Snapshot, action) || (!CatalogAllowsMutations && action is StudioAction.Install or StudioAction.Update)) return; if (action != StudioAction.Open && !await ConfirmOperationAsync(product, action)) return; BeginBusy(action == StudioAction.Uninstall ? StudioOperationStage.Removing : StudioOperationStage.Checking); try { await ExecuteProductCoreAsync(product, action); } finally { EndBusy(); } }
    /// <summary>
    /// The list is captured before the confirmation dialog. Each item is looked up again by Id
    /// because ApplyCatalog runs after every update, and a product that is gone or no longer
    /// updatable is skipped. The loop stops at a cancel or at the first item that reports failure.
    /// </summary>
    private async Task UpdateAllAsync() { if (!CanUpdateAll) return; var selected = products.Where(p => p.HasUpdate && p.Snapshot.CanUpdate).ToArray(); var confirmation = new StudioConfirmation(Tr("Actualizar aplicaciones", "Update applications"), Tr("Se actualizarán, una a una, estas aplicaciones:", "These applications will be updated one at a time:") + "\n\n" + string.Join("\n", selected.Select(p => "• " + p.Name + " · " + p.VersionLabel)) + "\n\n" + Tr("Guarda tu trabajo y cierra cada aplicación antes de actualizarla. Una aplicación en uso no se cerrará por la fuerza. Tus proyectos y resultados se conservan.", "Save your work and close each application before updating. Running applications will not be force-closed. Your projects and results are preserved."), Tr("Actualizar", "Update")); if (ConfirmAsync is null || !await ConfirmAsync(confirmation)) return; BeginBusy(StudioOperationStage.Checking); try { foreach (var selectedProduct in selected) { if (operation!.IsCancellationRequested) break; var product = products.FirstOrDefault(p => p.Id == selectedProduct.Id); if (product?.Snapshot.CanUpdate == true && !await ExecuteProductCoreAsync(product, StudioAction.Update)) break; } } finally { EndBusy(); } }
    /// <summary>
    /// Any action other than Update or Uninstall gets the install wording. A portable copy being
    /// installed gets an extra paragraph about the fixed MSI folder and activation.
    /// </summary>
    private async Task<bool> ConfirmOperationAsync(StudioProductViewModel product, StudioAction action) { var verb = action == StudioAction.Update ? Tr("Actualizar aplicación", "Update application") : action == StudioAction.Uninstall ? Tr("Desinstalar aplicación", "Uninstall application") : Tr("Instalar aplicación", "Install application"); var body = product.Name + "\n" + product.VersionLabel + "\n\n" + (action == StudioAction.Uninstall ? Tr("Se retirará únicamente la instalación gestionada de esta aplicación. Tus proyectos, resultados y revisiones no se borran. No se eliminará una copia portable ajena al instalador.", "Only this application's managed installation will be removed. Your projects, results and revisions are not deleted. An external portable copy will not be removed.") : Tr("Studio comprobará el paquete antes de iniciar Windows Installer. Guarda tu trabajo y cierra la aplicación; no se forzará su cierre. Esta operación no recalcula tus mapas ni cambia resultados científicos.", "Studio will check the package before starting Windows Installer. Save your work and close the application; it will not be force-closed. This operation does not recalculate maps or change scientific results.")); if (action == StudioAction.Install && product.Snapshot.InstallationKind == StudioInstallationKind.Portable) body += "\n\n" + Tr("La primera instalación MSI usa una carpeta fija distinta. La activación de la copia portable se conserva, pero puede ser necesario registrar o activar la nueva instalación mediante el flujo normal. No se copian ni reinician credenciales automáticamente.", "The first MSI installation uses a different fixed folder. The portable copy's activation is preserved, but the new installation may need registration or activation through the normal workflow. Credentials are never copied or reset automatically."); var confirmation = new StudioConfirmation(verb, body, action == StudioAction.Uninstall ? product.RemoveText : action == StudioAction.Update ? Tr("Actualizar", "Update") : Tr("Instalar", "Install")); return ConfirmAsync is not null && await ConfirmAsync(confirmation); }
    /// <summary>
    /// Unknown actions are never allowed.
    /// </summary>
    private static bool Allowed(StudioProductSnapshot p, StudioAction action) => action switch { StudioAction.Install => p.CanInstall, StudioAction.Update => p.CanUpdate, StudioAction.Open => p.CanOpen, StudioAction.Uninstall => p.CanUninstall, _ => false };
    /// <summary>
    /// Progress&lt;T&gt; posts reports to the context captured when the relay is built. The relay
    /// keeps the last value under a lock, and after Close it drops callbacks that were queued but
    /// not yet delivered. That way a late report cannot overwrite the final state.
    /// </summary>
    private sealed class OperationProgressRelay : IProgress<StudioOperationProgress> {
        private readonly IProgress<StudioOperationProgress> ui;
        private readonly object gate = new();
        private StudioOperationProgress? latest;
        private bool closed;
        public OperationProgressRelay(Action<StudioOperationProgress> callback) { ui = new Progress<StudioOperationProgress>(value => { lock (gate) { if (!closed) callback(value); } }); }
        /// <summary>
        /// The latest value is stored under the lock, but the post happens outside it. The posted
        /// callback checks closed again before running.
        /// </summary>
        public void Report(StudioOperationProgress value) { lock (gate) { if (closed) return; latest = value; } ui.Report(value); }
        public StudioOperationProgress? Close() { lock (gate) { closed = true; return latest; } }
    }
    /// <summary>
    /// Returns true only when both the backend action and the refresh after it succeed; update-all
    /// uses this to stop.
    /// </summary>
    private async Task<bool> ExecuteProductCoreAsync(StudioProductViewModel product, StudioAction action) {
        product.StartOperation(); var success = false;
        // Runs on the UI context, and setting stage here is what lets CanCancel and
        // IsInstallerRunning follow the installer phases.
        var progress = new OperationProgressRelay(p => { stage = p.Stage; product.Report(p); NotifyAll(); });
        // A last report that is not Completed is replaced by Completed at 100 with no message. For
        // example, a last report of Installing at 80 shows as Completed 100 with no suffix. Only a
        // real Completed report adds its message to the status.
        try { await backend.ExecuteAsync(product.Id, action, progress, operation!.Token); var terminal = progress.Close() ?? new StudioOperationProgress(StudioOperationStage.Completed, 100); var completed = terminal.Stage == StudioOperationStage.Completed ? terminal : new StudioOperationProgress(StudioOperationStage.Completed, 100); product.Report(completed); product.EndOperation(); var suffix = string.IsNullOrEmpty(completed.Message) ? "" : " " + completed.Message; SetStatus(product.Name + " · operación terminada; comprobando el estado instalado." + suffix, product.Name + " · operation completed; checking installed status." + suffix); success = true; }
        catch (OperationCanceledException) { progress.Close(); product.EndOperation(cancelled:true); SetStatus(product.Name + " · operación cancelada.", product.Name + " · operation cancelled."); }
        catch (Exception ex) { progress.Close(); product.EndOperation(ex.Message); SetStatus(product.Name + " · " + ex.Message, product.Name + " · " + ex.Message, true); }
        // Runs without a token, so the installed state is checked again even after a cancel or
        // failure.
        try { ApplyCatalog(await backend.RefreshAsync(CancellationToken.None)); }
        catch (Exception ex) { SetStatus("La operación terminó, pero no se pudo confirmar el estado actual: " + ex.Message, "The operation ended, but the current state could not be confirmed: " + ex.Message, true); success = false; }
        // Only stage is cleared here; the caller's EndBusy clears busy.
        stage = null; NotifyAll(); return success;
    }
    /// <summary>
    /// The duplicate check is case-insensitive and throws before any state changes; for example,
    /// "A" and "a" are rejected and the previous catalog is kept. Existing view models are reused
    /// by Id, so their per-product state carries over, and products missing from the new snapshot
    /// are dropped. The mutation policy is pushed after catalog is assigned, so it reflects the new
    /// trust level.
    /// </summary>
    private void ApplyCatalog(StudioCatalogSnapshot value) { if (value.Products.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.Products.Count) throw new InvalidDataException("Duplicate catalog product identities."); catalog = value; var old = products.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase); products.Clear(); foreach (var snapshot in value.Products) { var product = old.TryGetValue(snapshot.Id, out var existing) ? existing : new(snapshot); product.UpdateSnapshot(snapshot); product.SetLanguage(language); product.SetGlobalBusy(busy); product.SetCatalogMutationPolicy(CatalogAllowsMutations); products.Add(product); } RebuildVisible(); NotifyAll(); }
    /// <summary>
    /// The filter and search are applied first; search matches name or description, ignoring case
    /// in the current culture. Status ordering puts updates first, then sorts by State and then by
    /// name. Recent puts the latest ReleasedAt first. The collection is cleared and refilled, so
    /// every rebuild raises one notification per item.
    /// </summary>
    private void RebuildVisible() { IEnumerable<StudioProductViewModel> result = products.Where(p => (filter switch { StudioFilter.Local => p.IsInstalled, StudioFilter.Updates => p.HasUpdate, StudioFilter.Available => !p.IsInstalled && p.Snapshot.CanInstall, _ => true }) && (string.IsNullOrWhiteSpace(search) || p.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) || p.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase))); result = sort switch { StudioSort.Status => result.OrderByDescending(p => p.HasUpdate).ThenBy(p => p.Snapshot.State).ThenBy(p => p.Name), StudioSort.Recent => result.OrderByDescending(p => p.Snapshot.ReleasedAt).ThenBy(p => p.Name), _ => result.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase) }; VisibleProducts.Clear(); foreach (var p in result) VisibleProducts.Add(p); }
    /// <summary>
    /// Any leftover source is disposed before the new one is created. The error flag is cleared,
    /// but the status text stays until the next SetStatus.
    /// </summary>
    private void BeginBusy(StudioOperationStage initial) { operation?.Dispose(); operation = new(); busy = true; stage = initial; statusError = false; foreach (var p in products) p.SetGlobalBusy(true); NotifyAll(); }
    private void EndBusy() { busy = false; stage = null; operation?.Dispose(); operation = null; foreach (var p in products) p.SetGlobalBusy(false); NotifyAll(); }
    private void SetStatus(string es, string en, bool error = false) { statusEs = es; statusEn = en; statusError = error; NotifyAll(); }
    /// <summary>
    /// A null property name marks every property as changed, so all computed labels and flags are
    /// read again. Command Refresh re-evaluates their can-execute rules.
    /// </summary>
    private void NotifyAll() { PropertyChanged?.Invoke(this, new(null)); RefreshCommand.Refresh(); UpdateAllCommand.Refresh(); CancelCommand.Refresh(); }
}
