/*
 * Builds a per-product view of what is installed and what can be installed, updated, opened or
 * removed, and carries out those actions through an installer gateway. Release data comes from an
 * embedded bundled catalog and from an optional signed envelope. That envelope is either fetched
 * from the trusted feed URL or imported from a file, and each accepted envelope advances a cursor
 * saved per feed and key under the user state directory. Every public operation first takes the
 * single-slot semaphore, so refresh, import and execute never overlap within one instance. Install
 * and update re-resolve the offered release and re-verify the stored envelope against the current
 * trust files before running the installer. Install and uninstall write a journal entry before
 * acting and a result or error file afterwards.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Studio.Core;

/// <summary>
/// Disposable because it owns the HTTP client, the download cache and the semaphore, all released
/// in Dispose.
/// </summary>
public sealed class StudioManager : IDisposable
{
    /// <summary>
    /// Only read by Snapshot to name the studio entry; when it is null or has no build component,
    /// the name is plain "Studio".
    /// </summary>
    public Version? RunningApplicationVersion { get; init; }

    /// <summary>
    /// Absolute path without a trailing separator; the packaged trust file and the Installers
    /// folders are looked up relative to it.
    /// </summary>
    private readonly string distribution;
    /// <summary>
    /// Holds the user trust override, catalog cursors, lock files, the imported package map,
    /// downloads, operation journals and installer logs.
    /// </summary>
    private readonly string stateRoot;
    /// <summary>
    /// Directories that Discover scans for portable copies when no managed installation is found.
    /// </summary>
    private readonly string[] portableRoots;
    private readonly IInstallerGateway gateway;
    private readonly HttpClient http;
    private readonly InstallerDownloadCache downloads;
    /// <summary>
    /// Single-slot semaphore that serializes the public operations of this instance; exclusion
    /// across processes comes from the lock files in StateLock.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1);
    /// <summary>
    /// Earlier feed URLs. A saved trust on one of them can move to the packaged current channel,
    /// and their saved cursors set the floor for the first current-channel catalog.
    /// </summary>
    private static readonly string[] PreviousChannels =
    [
        "https://pelbetor.example/updates/studio/stable.json",
        "https://pelbetor.example/updates/studio/stable-v2.json",
        "https://pelbetor.example/updates/studio/stable-v3.json"
    ];
    /// <summary>
    /// Last accepted signed catalog, from an online refresh or a local import; null when nothing is
    /// accepted or after a rejection.
    /// </summary>
    private VerifiedCatalog? remote;
    /// <summary>
    /// Feed the remote catalog was accepted under; ReverifyRemote refuses to use the catalog if
    /// trust now names a different feed.
    /// </summary>
    private string? remoteFeedUrl;
    /// <summary>
    /// Takes the values NotConfigured, Rejected, Verified and Offline as set in this class, and is
    /// passed unchanged into every snapshot.
    /// </summary>
    private string trustState = "NotConfigured";
    private string messageEs = "Canal online sin configurar. Sólo se ofrece el catálogo local incluido.";
    private string messageEn = "Online channel is not configured. Only the included local catalog is offered.";

    /// <summary>
    /// With no state directory given, state lives in a PelbeTorStudio folder under
    /// LocalApplicationData. The download transport goes to the download cache as given, while the
    /// feed transport is used only by this class's own client.
    /// </summary>
    public StudioManager(string distributionDirectory, string? userStateDirectory = null, IInstallerGateway? installer = null,
        HttpMessageHandler? feedTransport = null, HttpMessageHandler? downloadTransport = null, string[]? portableSearchRoots = null)
    {
        distribution = Path.TrimEndingDirectorySeparator(Path.GetFullPath(distributionDirectory));
        stateRoot = Path.GetFullPath(userStateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTorStudio"));
        // Link rejection runs before anything is read or created under the state root.
        PackageSafety.RejectLinks(stateRoot);
        gateway = installer ?? new WindowsInstallerGateway();
        portableRoots = portableSearchRoots ?? FindPortableRoots(distribution).ToArray();
        // Redirects and automatic decompression are turned off, so the bytes checked are exactly
        // what the feed URL returned, with no hop to another location.
        var handler = feedTransport ?? new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None };
        // The 25-second timeout covers each feed request; when it expires, RefreshAsync reports
        // Offline rather than Rejected.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        downloads = new InstallerDownloadCache(Path.Combine(stateRoot, "Downloads"), downloadTransport);
    }

    /// <summary>
    /// Walks from start up through at most six directories (start and five ancestors). At each
    /// level it yields the directory itself if it is named "publish", and a desktop\publish child
    /// if one exists. Example: starting at C:\a\publish yields C:\a\publish, then checks
    /// C:\a\publish\desktop\publish, then C:\a\desktop\publish, and so on. The same path can be
    /// yielded twice, which is why Discover applies Distinct.
    /// </summary>
    private static IEnumerable<string> FindPortableRoots(string start)
    {
        DirectoryInfo? cursor = new(start);
        for (var i = 0; cursor is not null && i < 6; i++)
        {
            if (cursor.Name == "publish") yield return cursor.FullName;
            var sibling = Path.Combine(cursor.FullName, "desktop", "publish");
            if (Directory.Exists(sibling)) yield return sibling;
            cursor = cursor.Parent;
        }
    }

    /// <summary>
    /// Reads and validates the embedded catalog again on every call instead of caching it, and
    /// throws if the resource is absent or fails validation.
    /// </summary>
    private static StudioCatalog Bundled()
    {
        using var s = typeof(StudioManager).Assembly.GetManifestResourceStream("Studio.BundledCatalog.json")
                      ?? throw new InvalidDataException("Bundled catalog is missing.");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        var catalog = CatalogSecurity.ReadStrict<StudioCatalog>(ms.ToArray());
        CatalogSecurity.Validate(catalog, false, DateTimeOffset.UtcNow);
        return catalog;
    }

    private const string ChannelRoot = "https://pelbetor.example/updates/studio/";
    /// <summary>
    /// Only this feed gets the extra sequence rules in VerifyForChannel.
    /// </summary>
    private const string CurrentChannel = "https://pelbetor.example/updates/studio/stable-v4.json";

    /// <summary>
    /// The 16 KiB limit is enforced twice: by the length check and by the read cap. The OfficialUri
    /// and KeyFingerprint results are discarded; the calls are made so that a malformed feed URL or
    /// key fails here, when trust is read, rather than later.
    /// </summary>
    private static CatalogTrust ReadTrust(string path)
    {
        PackageSafety.RejectLinks(path);
        if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException("Publisher trust configuration too large.");
        var trust = CatalogSecurity.ReadStrict<CatalogTrust>(PackageSafety.ReadSmallFile(path, 16 * 1024));
        CatalogSecurity.OfficialUri(trust.FeedUrl);
        CatalogSecurity.KeyFingerprint(trust.PublicKeyPem);
        return trust;
    }

    /// <summary>
    /// A user trust file in the state root takes precedence over the packaged one; with neither
    /// file present the result is null and online updates stay unconfigured. The one override: if
    /// the saved feed is a previous channel and the packaged trust names the current channel with
    /// the same key fingerprint, the packaged trust is used. A channel can therefore move forward
    /// only while the key stays the same, and the user file itself is never rewritten.
    /// </summary>
    private CatalogTrust? Trust()
    {
        var userPath = Path.Combine(stateRoot, "publisher-trust.json");
        var packagePath = Path.Combine(distribution, "publisher-trust.json");
        if (!File.Exists(userPath))
        {
            return File.Exists(packagePath) ? ReadTrust(packagePath) : null;
        }

        var saved = ReadTrust(userPath);
        if (PreviousChannels.Contains(saved.FeedUrl, StringComparer.Ordinal) && File.Exists(packagePath))
        {
            var package = ReadTrust(packagePath);
            if (package.FeedUrl == CurrentChannel &&
                CatalogSecurity.KeyFingerprint(package.PublicKeyPem) == CatalogSecurity.KeyFingerprint(saved.PublicKeyPem))
                return package;
        }
        return saved;
    }

    /// <summary>
    /// The file name hashes the feed URL and key fingerprint joined by "|". Each feed and key pair
    /// therefore keeps its own cursor, and changing either one starts from a missing cursor.
    /// </summary>
    private string CursorPath(CatalogTrust trust) => Path.Combine(stateRoot, "Cursors",
        CatalogSecurity.Hash(Encoding.UTF8.GetBytes(trust.FeedUrl + "|" + CatalogSecurity.KeyFingerprint(trust.PublicKeyPem))) + ".json");

    private CatalogCursor SavedCursor(CatalogTrust trust)
    {
        var path = CursorPath(trust);
        // A missing cursor is sequence 0 with an empty hash, which VerifyForChannel treats as the
        // first acceptance on that channel.
        if (!File.Exists(path)) return new CatalogCursor(0, "");
        PackageSafety.RejectLinks(path);
        if (new FileInfo(path).Length > 4096) throw new InvalidDataException("Invalid saved catalog state.");
        return CatalogSecurity.ReadStrict<CatalogCursor>(PackageSafety.ReadSmallFile(path, 4096));
    }

    /// <summary>
    /// Runs the general envelope check against the saved cursor. For the current channel it also
    /// requires sequence 19 or higher. On first acceptance (cursor 0), the sequence must also
    /// exceed every previous channel's saved cursor for the same key. Example: a saved v3 cursor at
    /// 25 rejects an envelope with sequence 20 and accepts one with sequence 26. A predecessor with
    /// no cursor counts as 0.
    /// </summary>
    private VerifiedCatalog VerifyForChannel(byte[] envelope, CatalogTrust trust)
    {
        var cursor = SavedCursor(trust);
        var verified = CatalogSecurity.VerifyEnvelope(envelope, trust, cursor, DateTimeOffset.UtcNow);
        if (trust.FeedUrl != CurrentChannel) return verified;
        if (verified.Catalog.Sequence < 19) throw new InvalidDataException("v4 requires sequence 19 or later.");
        if (cursor.Sequence == 0)
        {
            foreach (var previous in PreviousChannels)
            {
                // The with-copy keeps the public key, so the predecessor cursor path uses the same
                // key fingerprint as the current one.
                var previousCursor = SavedCursor(trust with { FeedUrl = previous });
                if (previousCursor.Sequence < 0 || verified.Catalog.Sequence <= previousCursor.Sequence)
                    throw new InvalidDataException("v4 must advance beyond the retained predecessor sequence.");
            }
        }
        return verified;
    }

    /// <summary>
    /// Opens the lock file with FileShare.None, so a second opener in any process fails with an
    /// exception instead of waiting. The lock is held until the returned stream is disposed. Links
    /// are rejected both before and after the directory is created.
    /// </summary>
    private FileStream StateLock(string name)
    {
        PackageSafety.RejectLinks(stateRoot);
        Directory.CreateDirectory(stateRoot);
        PackageSafety.RejectLinks(stateRoot);
        return new FileStream(PackageSafety.Child(stateRoot, name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Writes to a randomly named temp file in the same directory, flushes it to disk, then moves
    /// it over the destination with overwrite. Readers therefore see either the old file or the
    /// complete new one. The finally block removes the temp file when serialization or the move
    /// fails.
    /// </summary>
    private void StoreJson(string path, object value)
    {
        PackageSafety.RejectLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        PackageSafety.RejectLinks(path);
        var temp = PackageSafety.Child(Path.GetDirectoryName(path)!, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(s, value, CatalogSecurity.Json);
                s.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                PackageSafety.RejectLinks(temp);
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Verification and the cursor write happen under the catalog lock, so two processes cannot
    /// both accept envelopes against the same old cursor. The stored cursor records the new
    /// sequence and the payload hash.
    /// </summary>
    private VerifiedCatalog AcceptEnvelope(byte[] bytes, CatalogTrust trust, bool local)
    {
        using var guard = StateLock("catalog");
        var verified = VerifyForChannel(bytes, trust);
        StoreJson(CursorPath(trust), new CatalogCursor(verified.Catalog.Sequence, verified.PayloadSha256));
        return verified with { Origin = local ? CatalogOrigin.SignedLocal : CatalogOrigin.SignedOnline };
    }

    /// <summary>
    /// Clears or replaces the remote catalog and the status messages according to the outcome, then
    /// returns a fresh snapshot. A trust read error returns Rejected immediately; missing trust
    /// gives NotConfigured without any network request.
    /// </summary>
    public async Task<ManagerSnapshot> RefreshAsync(CancellationToken ct = default)
    {
        await operation.WaitAsync(ct);
        try
        {
            // The result is discarded; a missing or invalid bundled catalog makes the whole
            // refresh throw before trust or network are touched.
            Bundled();
            CatalogTrust? trust;
            try { trust = Trust(); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException or JsonException or ArgumentException or FormatException)
            {
                remote = null;
                trustState = "Rejected";
                messageEs = "La configuración de confianza no es válida; actualizaciones online bloqueadas. " + ex.Message;
                messageEn = "Publisher trust configuration is invalid; online updates are blocked. " + ex.Message;
                return Snapshot();
            }
            if (trust is null)
            {
                remote = null;
                trustState = "NotConfigured";
                messageEs = "Canal online sin configurar. Catálogo local incluido; no se afirma que no existan versiones nuevas.";
                messageEn = "Online channel is not configured. Included local catalog only; this does not mean no newer version exists.";
            }
            else
            {
                try
                {
                    // Reading only the headers first lets the declared length be rejected before
                    // any of the body is buffered.
                    using var response = await http.GetAsync(CatalogSecurity.OfficialUri(trust.FeedUrl), HttpCompletionOption.ResponseHeadersRead, ct);
                    CatalogSecurity.ValidateResponse(response);
                    // When Content-Length is absent the comparison is false, and the limit is
                    // enforced by the read loop instead.
                    if (response.Content.Headers.ContentLength > CatalogSecurity.MaxEnvelopeBytes) throw new InvalidDataException("Catalog exceeds size limit.");
                    using var input = await response.Content.ReadAsStreamAsync(ct);
                    using var bytes = new MemoryStream();
                    var buffer = new byte[8192]; int read;
                    while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                    {
                        // The running total is checked before each append, so the buffer never
                        // grows past MaxEnvelopeBytes even if the server sends more than it
                        // declared.
                        if (bytes.Length + read > CatalogSecurity.MaxEnvelopeBytes) throw new InvalidDataException("Catalog exceeds size limit.");
                        bytes.Write(buffer, 0, read);
                    }
                    remote = AcceptEnvelope(bytes.ToArray(), trust, false);
                    remoteFeedUrl = trust.FeedUrl;
                    trustState = "Verified";
                    messageEs = "Catálogo online firmado verificado. Cada MSI se comprobará antes de instalarse.";
                    messageEn = "Signed online catalog verified. Every MSI is checked before installation.";
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) when (ex is CryptographicException or InvalidDataException or JsonException or FormatException)
                {
                    // A verification or format failure drops any previously accepted catalog,
                    // including an imported one, so nothing stale stays offered after a rejection.
                    remote = null;
                    trustState = "Rejected";
                    messageEs = "Catálogo remoto rechazado; las actualizaciones remotas están bloqueadas. " + ex.Message;
                    messageEn = "Remote catalog rejected; remote updates are blocked. " + ex.Message;
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
                {
                    // On a network failure, a locally imported catalog is kept but an earlier
                    // online catalog is dropped, so an old response is never shown as current.
                    if (remote?.Origin != CatalogOrigin.SignedLocal) remote = null;
                    trustState = "Offline";
                    messageEs = "Canal online no disponible; no se reutiliza una respuesta como si estuviera actualizada. " + ex.Message;
                    messageEn = "Online channel unavailable; no old response is presented as current. " + ex.Message;
                }
            }
            return Snapshot();
        }
        finally { operation.Release(); }
    }

    /// <summary>
    /// Rebuilds an envelope from the stored payload and signature and verifies it against the trust
    /// and cursor as they are now. It throws if trust was removed, or if the feed or key
    /// fingerprint differs from those the catalog was accepted under. Returns null when there is no
    /// remote catalog.
    /// </summary>
    private VerifiedCatalog? ReverifyRemote()
    {
        if (remote is null) return null;
        var trust = Trust() ?? throw new InvalidDataException("Publisher trust was removed; refresh Studio.");
        if (!string.Equals(remoteFeedUrl, trust.FeedUrl, StringComparison.Ordinal))
            throw new InvalidDataException("Publisher feed changed; refresh Studio.");
        if (remote.SigningKeySha256 != CatalogSecurity.KeyFingerprint(trust.PublicKeyPem))
            throw new InvalidDataException("Publisher trust changed; refresh Studio.");
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new SignedCatalogEnvelope(
            Convert.ToBase64String(remote.Payload), Convert.ToBase64String(remote.Signature)), CatalogSecurity.Json);
        return VerifyForChannel(envelope, trust);
    }

    /// <summary>
    /// The authenticated release wins unless it is absent or its version is lower than the bundled
    /// one. Example: bundled 1.4.0 against remote 1.3.9 picks bundled; equal versions pick remote.
    /// SingleOrDefault throws if a catalog lists a product twice. ReverifyRemote exceptions
    /// propagate to the caller.
    /// </summary>
    private (MsiRelease? Release, CatalogOrigin Origin) Offered(string id)
    {
        var bundled = Bundled().Releases.SingleOrDefault(r => r.ProductId == id);
        var authenticated = ReverifyRemote()?.Catalog.Releases.SingleOrDefault(r => r.ProductId == id);
        if (authenticated is null || bundled is not null && CatalogSecurity.ParseVersion(authenticated.Version) < CatalogSecurity.ParseVersion(bundled.Version))
            return (bundled, CatalogOrigin.Bundled);
        // Here authenticated is non-null, so remote is also set.
        return (authenticated, remote!.Origin);
    }

    /// <summary>
    /// A missing file gives an empty ordinal map. Otherwise the file must be at most 16 KiB, have
    /// no more entries than there are products with an upgrade code, and satisfy these rules for
    /// each entry: the key is such a product, the entry's ProductId equals the key, path and
    /// version are non-empty, and the hash is exactly 64 hex digits. Any violation rejects the
    /// whole file.
    /// </summary>
    private Dictionary<string, LocalPackageReference> ImportedPaths()
    {
        var path = Path.Combine(stateRoot, "local-msi-paths.json");
        if (!File.Exists(path)) return new(StringComparer.Ordinal);
        PackageSafety.RejectLinks(path);
        if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException("Local package settings too large.");
        var map = CatalogSecurity.ReadStrict<Dictionary<string, LocalPackageReference>>(PackageSafety.ReadSmallFile(path, 16 * 1024));
        if (map.Count > StudioProducts.All.Count(p => p.UpgradeCode is not null) || map.Any(kv => StudioProducts.Get(kv.Key).UpgradeCode is null || kv.Value is null || kv.Value.ProductId != kv.Key ||
            string.IsNullOrEmpty(kv.Value.Path) || string.IsNullOrEmpty(kv.Value.Version) ||
            kv.Value.Sha256 is null || !System.Text.RegularExpressions.Regex.IsMatch(kv.Value.Sha256, "\\A[0-9A-Fa-f]{64}\\z")))
            throw new InvalidDataException("Invalid local installer settings.");
        return map;
    }

    /// <summary>
    /// An imported path is used only when its recorded version and hash match the release and the
    /// file still exists. The file is not rehashed here; ExecuteAsync verifies it before
    /// installing. Otherwise the release's bundled file is looked for in an Installers folder under
    /// the distribution, then under its parent.
    /// </summary>
    private string? LocalMsi(MsiRelease release)
    {
        if (ImportedPaths().TryGetValue(release.ProductId, out var imported) &&
            imported.Version == release.Version && imported.Sha256.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase) && File.Exists(imported.Path))
            return imported.Path;
        if (release.BundledFile is null) return null;
        foreach (var root in new[] { Path.Combine(distribution, "Installers"), Path.Combine(Path.GetDirectoryName(distribution) ?? distribution, "Installers") })
        {
            var candidate = PackageSafety.Child(root, release.BundledFile);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Starts from the gateway's managed installs. For each product with an executable, other than
    /// studio, that was not found there, it scans the portable roots for folders named with that
    /// product's prefix. Each root looks at no more than 64 matching folders. The version comes
    /// from the executable's ProductVersion with any "+" suffix dropped, and the highest parseable
    /// version wins. Example: "2.1.0+abc" becomes 2.1.0. The first root with a match ends the
    /// search.
    /// </summary>
    private IReadOnlyList<ProductInstallation> Discover()
    {
        var discovered = gateway.DiscoverManaged().ToList();
        foreach (var product in StudioProducts.All.Where(p => p.ExecutableName is not null && p.Id != "studio"))
        {
            if (discovered.Any(x => x.ProductId == product.Id)) continue;
            foreach (var root in portableRoots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(root)) continue;
                PackageSafety.RejectLinks(root);
                var prefix = product.Id switch { "prime" => "PelbeTorPrime-", "resinatonce" => "ResinAtOnce-", "academy" => "PelbeTor-Academy-", "legacy" => "PelbeTor-Legacy-", "legacy-original" => "PelbeTor-Legacy-Original-", _ => "__unsupported__" };
                var candidate = Directory.EnumerateDirectories(root, prefix + "*", SearchOption.TopDirectoryOnly)
                    .Take(64).Select(dir => new { dir, exe = Path.Combine(dir, product.ExecutableName!) })
                    .Where(x => File.Exists(x.exe)).Select(x => { PackageSafety.RejectLinks(x.exe); var version = FileVersionInfo.GetVersionInfo(x.exe).ProductVersion?.Split('+')[0]; return new { x.dir, x.exe, version }; })
                    .Where(x => x.version is not null && Version.TryParse(x.version, out _))
                    .OrderByDescending(x => Version.Parse(x.version!)).FirstOrDefault();
                if (candidate is not null) { discovered.Add(new(product.Id, candidate.version!, candidate.dir, candidate.exe, InstallationKind.Portable)); break; }
            }
        }
        return discovered;
    }

    private ManagerSnapshot Snapshot()
    {
        var installed = Discover();
        var items = new List<ManagedProduct>();
        foreach (var product in StudioProducts.All)
        {
            var local = installed.SingleOrDefault(i => i.ProductId == product.Id);
            var (release, origin) = Offered(product.Id);
            bool hasPackage = release is not null && LocalMsi(release) is not null;
            // A remote release is offered even without a local file because it can be downloaded;
            // a bundled release is offered only when its MSI is present locally.
            bool offered = release is not null && (origin != CatalogOrigin.Bundled || hasPackage);
            bool managed = local?.Kind == InstallationKind.Msi;
            // Updates are computed only for MSI installs; portable copies never count as outdated.
            bool newer = managed && release is not null && CatalogSecurity.IsNewer(release.Version, local!.Version);
            string reason = product.AnnouncedOnly ? "Distribución no anunciada: no se ofrece un instalador."
                : local?.Kind == InstallationKind.Portable ? "Copia portable: puede abrirse, pero no se actualiza ni migra su identidad automáticamente. Instalar MSI crea otra instalación."
                : managed ? "Instalación MSI gestionada. Proyectos e identidad quedan fuera del instalador."
                : "No hay una instalación MSI gestionada en este usuario.";
            string reasonEn = product.AnnouncedOnly ? "No announced distribution: no installer is offered."
                : local?.Kind == InstallationKind.Portable ? "Portable copy: it can be opened, but its identity is not silently migrated or updated. MSI install creates a separate installation."
                : managed ? "Managed MSI installation. Projects and identity are outside the installer."
                : "No managed MSI installation exists for this user.";
            if (product.Id == "studio")
            {
                var studioVersion = RunningApplicationVersion;
                var name = studioVersion?.Build >= 0 ? "Studio " + studioVersion.ToString(3) : "Studio";
                reason = name + " en ejecución. Para actualizar el propio gestor, ciérrelo y ejecute su MSI verificado.";
                reasonEn = name + " is running. To update the manager itself, close it and run its verified MSI.";
            }
            if (release is not null)
            {
                reason += " Integridad por catálogo y SHA256; esto no acredita firma Authenticode de Windows.";
                reasonEn += " Catalog/SHA256 integrity does not establish Windows Authenticode signing.";
            }
            // Studio itself can never be installed, updated or uninstalled from here; opening
            // needs a local copy unless the product is web-only.
            items.Add(new(product, local, release,
                CanInstall: offered && !managed && product.Id != "studio",
                CanUpdate: offered && managed && newer && product.Id != "studio",
                CanOpen: local is not null || product.WebOnly,
                CanUninstall: managed && product.Id != "studio", MessageEs: reason, MessageEn: reasonEn));
        }
        // The source label depends only on whether a remote catalog is held, not on whether it
        // came online or by import.
        return new(items, trustState, remote is null ? "Catálogo local / Included catalog" : "pelbetor.example · RSA-PSS",
            DateTimeOffset.UtcNow, messageEs, messageEn);
    }

    /// <summary>
    /// Files with an .msi extension are registered as local packages; any other file is treated as
    /// a signed catalog envelope. For an MSI, the size must be between 1 byte and MaxPackageBytes,
    /// and exactly one currently offered release must have the same SHA-256. The file then has to
    /// pass file, metadata and Authenticode checks before its full path is saved in the package map
    /// under the local-packages lock.
    /// </summary>
    public async Task ImportCatalogAsync(string path, CancellationToken ct = default)
    {
        await operation.WaitAsync(ct);
        try
        {
            PackageSafety.RejectLinks(path);
            ct.ThrowIfCancellationRequested();
            if (Path.GetExtension(path).Equals(".msi", StringComparison.OrdinalIgnoreCase))
            {
                var fileLength = new FileInfo(path).Length;
                if (fileLength <= 0 || fileLength > CatalogSecurity.MaxPackageBytes) throw new InvalidDataException("Installer exceeds the supported size limit.");
                var hash = await Task.Run(() => PackageSafety.Sha256(path), ct);
                // SingleOrDefault throws if two offered releases share this hash, and Offered can
                // throw if trust changed since the last refresh.
                var release = StudioProducts.All.Select(p => Offered(p.Id).Release!).Where(r => r is not null)
                    .SingleOrDefault(r => r.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase)) ??
                    throw new InvalidDataException("This MSI does not match any bundled or authenticated catalog release.");
                PackageSafety.VerifyFile(path, release);
                PackageSafety.VerifyMetadata(gateway.Inspect(path), release);
                gateway.AuthenticodeStatus(path);
                using var guard = StateLock("local-packages");
                var map = ImportedPaths();
                map[release.ProductId] = new(release.ProductId, release.Version, release.Sha256, Path.GetFullPath(path));
                StoreJson(Path.Combine(stateRoot, "local-msi-paths.json"), map);
                return;
            }
            // The length is checked before reading, and ReadSmallFile is capped at the same limit.
            // Trust must already be configured, so the catalog is verified against an existing key
            // and its origin is marked SignedLocal.
            if (new FileInfo(path).Length > CatalogSecurity.MaxEnvelopeBytes) throw new InvalidDataException("Catalog exceeds size limit.");
            var trust = Trust() ?? throw new InvalidDataException("Configure an independently trusted PUBLIC publisher key before importing a signed catalog. A catalog cannot supply its own trust key.");
            remote = AcceptEnvelope(PackageSafety.ReadSmallFile(path, CatalogSecurity.MaxEnvelopeBytes), trust, true);
            remoteFeedUrl = trust.FeedUrl;
            trustState = "Verified";
            messageEs = "Catálogo firmado importado y verificado; no cambia la clave de confianza.";
            messageEn = "Signed catalog imported and verified; it does not replace the trusted key.";
        }
        finally { operation.Release(); }
    }

    /// <summary>
    /// Checks the action before waiting on the semaphore. Open needs neither the installer lock nor
    /// a journal. Every other action holds the installer lock, writes a "requested" journal entry
    /// first, writes a result file once the gateway returns (cancelled runs included), and writes
    /// an error file for any exception before rethrowing it.
    /// </summary>
    public async Task ExecuteAsync(string id, ManagedAction action, IProgress<OperationProgress>? progress, CancellationToken ct = default)
    {
        if (!Enum.IsDefined(action)) throw new ArgumentOutOfRangeException(nameof(action), "Unknown Studio action.");
        await operation.WaitAsync(ct);
        try
        {
            var product = StudioProducts.Get(id);
            var local = Discover().SingleOrDefault(i => i.ProductId == id);
            if (action == ManagedAction.Open)
            {
                if (product.WebOnly)
                {
                    Process.Start(new ProcessStartInfo(CatalogSecurity.OfficialUri(product.DetailsUrl!).AbsoluteUri) { UseShellExecute = true });
                    return;
                }
                gateway.Open(local ?? throw new StudioOperationException("No local installation is available."));
                return;
            }

            using var guard = StateLock("installer");
            // The UTC timestamp keeps journal and log names in time order, and the GUID keeps two
            // operations in the same millisecond apart.
            var operationId = DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N");
            var journal = Path.Combine(stateRoot, "Operations", operationId + ".json");
            var log = Path.Combine(stateRoot, "Logs", operationId + ".log");
            StoreJson(journal, new { ProductId = id, Action = action.ToString(), StartedUtc = DateTimeOffset.UtcNow, Phase = "requested", Cancelled = false });
            try
            {
                bool reboot = false;
                if (action == ManagedAction.Uninstall)
                {
                    if (local?.Kind != InstallationKind.Msi) throw new StudioOperationException("Only a confirmed managed MSI can be uninstalled. Portable folders are never removed.");
                    progress?.Report(new("removing", null, null, null, "Use the Windows Installer Cancel button if rollback is required."));
                    var result = await gateway.UninstallAsync(local, log, ct);
                    StoreJson(journal + ".result.json", new { ProductId = id, Action = action.ToString(), Result = result, CompletedUtc = DateTimeOffset.UtcNow });
                    if (result.Cancelled) throw new OperationCanceledException("Windows Installer cancelled the operation.");
                    // Unless a reboot is pending, success is trusted only if rediscovery no longer
                    // finds the product.
                    if (!result.RebootRequired && gateway.DiscoverManaged().Any(x => x.ProductId == id)) throw new StudioOperationException("Installer returned success, but removal could not be confirmed. Inspect the retained log.");
                    reboot = result.RebootRequired;
                }
                else
                {
                    var offered = Offered(id);
                    var release = offered.Release ?? throw new StudioOperationException("No authenticated MSI release is available.");
                    if (product.Id == "studio") throw new StudioOperationException("Close Studio and execute its verified MSI; self-replacement while running is blocked.");
                    // A managed install at the same or a higher version blocks both install and
                    // update, so reinstalls and downgrades never run. Install on a portable copy
                    // is allowed and creates a separate installation.
                    if (local?.Kind == InstallationKind.Msi && !CatalogSecurity.IsNewer(release.Version, local.Version)) throw new StudioOperationException("The managed installation is already current or newer; downgrades are blocked.");
                    if (action == ManagedAction.Update && local?.Kind != InstallationKind.Msi) throw new StudioOperationException("Portable copies are not silently converted to managed MSI installations.");
                    if (gateway.IsApplicationRunning(product)) throw new StudioOperationException("Save your work and close the application; no process will be terminated.");
                    // A local package is preferred. A bundled release with no local file is an
                    // error, and only a signed-catalog release is downloaded.
                    var package = LocalMsi(release) ?? (offered.Origin == CatalogOrigin.Bundled
                        ? throw new StudioOperationException("Local installer is not present. Import the verified MSI or configure signed online updates.")
                        : await downloads.DownloadAsync(release, progress, ct));
                    ct.ThrowIfCancellationRequested();
                    progress?.Report(new("verifying", null, null, null, null));
                    // The release is resolved again after the package is obtained and must compare
                    // equal to the one used, so trust or catalog file changes in the meantime
                    // abort the install.
                    if ((Offered(id).Release ?? throw new InvalidDataException("Release is no longer available.")) != release)
                        throw new InvalidDataException("Release changed while the package was prepared. Refresh and retry.");
                    // Integrity, metadata and Authenticode checks run off the calling thread on
                    // the exact file handed to the installer.
                    await Task.Run(() => { PackageSafety.VerifyFile(package, release); PackageSafety.VerifyMetadata(gateway.Inspect(package), release); gateway.AuthenticodeStatus(package); }, ct);
                    // Captures the catalog sequence, hash and key for the journal; it also throws
                    // if trust changed after the previous check.
                    var authenticated = offered.Origin == CatalogOrigin.Bundled ? null : ReverifyRemote();
                    progress?.Report(new("installing", null, null, null, "Windows Installer manages rollback. Use its Cancel button; Studio will not kill it."));
                    var installResult = await gateway.InstallAsync(package, release, log, ct);
                    StoreJson(journal + ".result.json", new { ProductId = id, Action = action.ToString(), Version = release.Version, PackageSha256 = release.Sha256, Source = offered.Origin.ToString(), CatalogSequence = authenticated?.Catalog.Sequence, CatalogSha256 = authenticated?.PayloadSha256, SigningKeySha256 = authenticated?.SigningKeySha256, Result = installResult, CompletedUtc = DateTimeOffset.UtcNow });
                    if (installResult.Cancelled) throw new OperationCanceledException("Windows Installer cancelled the operation.");
                    // Unless a reboot is pending, success requires a managed install with this
                    // product id, the release version and the same ProductCode, compared as parsed
                    // GUIDs so case and format differences do not matter.
                    if (!installResult.RebootRequired && !gateway.DiscoverManaged().Any(x => x.ProductId == id && x.Version == release.Version && Guid.Parse(x.ProductCode!) == Guid.Parse(release.ProductCode))) throw new StudioOperationException("Installer returned success, but the managed installation could not be confirmed. Inspect the retained log.");
                    reboot = installResult.RebootRequired;
                }
                progress?.Report(new("completed", 100, null, null, reboot ? "Reinicio de Windows necesario; no se reiniciará automáticamente. / Windows restart required; no automatic restart." : null));
            }
            catch (Exception ex)
            {
                // Cancellations and failures both land here; the Cancelled flag distinguishes
                // them, and Retry is always recorded as false.
                StoreJson(journal + ".error.json", new { ProductId = id, Action = action.ToString(), Cancelled = ex is OperationCanceledException, ex.Message, CompletedUtc = DateTimeOffset.UtcNow, Retry = false });
                throw;
            }
        }
        finally { operation.Release(); }
    }

    /// <summary>
    /// Release the client, the download cache and the semaphore; the instance must not be used
    /// afterwards.
    /// </summary>
    public void Dispose() { http.Dispose(); downloads.Dispose(); operation.Dispose(); }
}
