/*
 * Implements the installer gateway on Windows through direct msi.dll and wintrust.dll calls and by
 * starting msiexec.exe with fixed arguments. Discovery reads per-product values from a
 * current-user registry key. It accepts an installation only when the folder, executable, Windows
 * Installer state, version, name, location and upgrade-code relation all agree. Installing holds a
 * read-sharing handle on the MSI while PackageSafety checks, metadata inspection and a
 * WinVerifyTrust query run on the thread pool, then launches msiexec. Uninstalling re-runs
 * discovery and passes only the freshly found product code to msiexec.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PelbeTor.Studio.Core;

public sealed class WindowsInstallerGateway : IInstallerGateway
{
    /// <summary>
    /// Per-user registry root; each product has a subkey named by its Id holding ManagedByMsi,
    /// ProductCode, InstallLocation, Version and Executable values.
    /// </summary>
    private const string ManagedKey = @"Software\PelbeTor\Studio\Applications";

    /// <summary>
    /// Returns only products that pass every check below. Any caught failure for one product skips
    /// just that product, and off Windows the list is always empty.
    /// </summary>
    public IReadOnlyList<ProductInstallation> DiscoverManaged()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var result = new List<ProductInstallation>();
        // Products without an UpgradeCode are never discovered.
        foreach (var product in StudioProducts.All.Where(p => p.UpgradeCode is not null))
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"{ManagedKey}\{product.Id}");
            // The marker must read exactly "1"; a missing subkey or any other value means the
            // product is skipped.
            if (key is null || Convert.ToString(key.GetValue("ManagedByMsi")) != "1") continue;
            var code = Convert.ToString(key.GetValue("ProductCode"));
            var directory = Convert.ToString(key.GetValue("InstallLocation"));
            var version = Convert.ToString(key.GetValue("Version"));
            var registeredExecutable = Convert.ToString(key.GetValue("Executable"));
            // ProductCode must parse as a GUID, and directory and version must be non-empty,
            // before any path or MSI call uses them.
            if (!Guid.TryParse(code, out _) || string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(version)) continue;
            try
            {
                // The parsed result is discarded; the call serves only as a format check, and a
                // throw of one of the caught types skips the product.
                CatalogSecurity.ParseVersion(version);
                var expectedDirectory = ExpectedInstallDirectory(product);
                // Both sides are normalized, trailing backslashes are dropped and the comparison
                // ignores case, so a registered C:\X\App\ matches an expected c:\x\app; any other
                // folder skips the product.
                if (!Path.GetFullPath(directory).TrimEnd('\\').Equals(expectedDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                var expectedExecutable = Path.Combine(expectedDirectory, product.ExecutableName!);
                // A registered Executable is optional, but when present it must resolve to exactly
                // the expected path. A null ExecutableName makes Path.Combine throw
                // ArgumentNullException, an ArgumentException the filter below catches.
                if (!string.IsNullOrEmpty(registeredExecutable) && !Path.GetFullPath(registeredExecutable).Equals(expectedExecutable, StringComparison.OrdinalIgnoreCase)) continue;
                PackageSafety.RejectLinks(expectedExecutable);
                if (!File.Exists(expectedExecutable)) continue;
                // Cross-checks the registry against Windows Installer. The product state must
                // equal 5, and the installed VersionString and ProductName must match exactly. Its
                // InstallLocation must normalize to the expected folder, and the code must be
                // among the products related to the upgrade code.
                if (Native.MsiQueryProductState(code!) != 5 ||
                    GetInstalledProperty(code!, "VersionString") != version ||
                    GetInstalledProperty(code!, "ProductName") != product.Name ||
                    !Path.GetFullPath(GetInstalledProperty(code!, "InstallLocation")).TrimEnd('\\').Equals(expectedDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
                    !RelatedProducts(product.UpgradeCode!).Contains(Guid.Parse(code!))) continue;
                // Stores the normalized expected paths rather than the registered strings, plus
                // the product code that UninstallAsync later requires to match.
                result.Add(new(product.Id, version!, expectedDirectory, expectedExecutable, InstallationKind.Msi, code));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or System.ComponentModel.Win32Exception) { }
        }
        return result;
    }

    /// <summary>
    /// Builds the only accepted install folder: LocalApplicationData, then Programs, a fixed vendor
    /// folder and InstallFolder, fully normalized. A product without InstallFolder throws
    /// InvalidDataException, which DiscoverManaged catches.
    /// </summary>
    public static string ExpectedInstallDirectory(ProductDefinition product) =>
        Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "PelbeTor", product.InstallFolder ?? throw new InvalidDataException("Not an MSI product.")));

    /// <summary>
    /// Two-call sizing. A first call with no buffer reports the value length in characters without
    /// the terminator. The buffer is then sized length+1, and length is raised to match before the
    /// real call. For a 7-character value the buffer holds 8 and the second call is told 8.
    /// </summary>
    private static string GetInstalledProperty(string product, string property)
    {
        uint length = 0;
        var probe = Native.MsiGetProductInfo(product, property, null, ref length);
        // The sizing probe may return 0 or 234; any other status becomes a Win32Exception carrying
        // that code.
        if (probe is not 0 and not 234) throw new System.ComponentModel.Win32Exception((int)probe);
        // checked makes a length beyond int range throw OverflowException instead of wrapping to a
        // negative capacity.
        var value = new System.Text.StringBuilder(checked((int)length + 1));
        length++;
        var status = Native.MsiGetProductInfo(product, property, value, ref length);
        if (status != 0) throw new System.ComponentModel.Win32Exception((int)status);
        return value.ToString();
    }

    /// <summary>
    /// Collects product codes registered under an upgrade code by increasing index, returning when
    /// status 259 ends the list. Reaching 256 indexes throws InvalidDataException, which makes
    /// discovery skip the product.
    /// </summary>
    private static HashSet<Guid> RelatedProducts(string upgrade)
    {
        var result = new HashSet<Guid>();
        for (uint index = 0; index < 256; index++)
        {
            // 39 characters hold a 38-character braced GUID string plus its terminator.
            var value = new System.Text.StringBuilder(39);
            var status = Native.MsiEnumRelatedProducts(upgrade, 0, index, value);
            if (status == 259) return result;
            if (status != 0) throw new System.ComponentModel.Win32Exception((int)status);
            result.Add(Guid.Parse(value.ToString()));
        }
        throw new InvalidDataException("Excessive related MSI registrations.");
    }

    /// <summary>
    /// Matches processes by file name without extension, so any process with that name counts
    /// wherever it runs from; products without an executable are never reported running.
    /// </summary>
    public bool IsApplicationRunning(ProductDefinition product)
    {
        if (product.ExecutableName is null) return false;
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(product.ExecutableName));
        // Every returned Process is disposed, whether Any completes or throws.
        try { return processes.Any(p => !p.HasExited); }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// Reads four Property-table values from an MSI file. The local Property function shares status
    /// and the database handle with the outer method. Each call opens, executes and fetches a view,
    /// then reads field 1 with the same two-call sizing as GetInstalledProperty. Record then view
    /// are closed in nested finally blocks, and the database is closed after the reads or the first
    /// failure.
    /// </summary>
    public MsiMetadata Inspect(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        PackageSafety.RejectLinks(path);
        var status = Native.MsiOpenDatabase(path, IntPtr.Zero, out var database);
        if (status != 0) throw new System.ComponentModel.Win32Exception((int)status);
        string Property(string name)
        {
            status = Native.MsiDatabaseOpenView(database, $"SELECT `Value` FROM `Property` WHERE `Property`='{name}'", out var view);
            if (status != 0) throw new System.ComponentModel.Win32Exception((int)status);
            try
            {
                status = Native.MsiViewExecute(view, 0);
                if (status != 0) throw new System.ComponentModel.Win32Exception((int)status);
                // A property absent from the table leaves nothing to fetch, so a non-zero status
                // throws.
                status = Native.MsiViewFetch(view, out var record);
                if (status != 0) throw new System.ComponentModel.Win32Exception((int)status);
                try
                {
                    uint length = 0;
                    status = Native.MsiRecordGetString(record, 1, null, ref length);
                    if (status is not 0 and not 234) throw new System.ComponentModel.Win32Exception((int)status);
                    var value = new System.Text.StringBuilder(checked((int)length + 1));
                    length++;
                    status = Native.MsiRecordGetString(record, 1, value, ref length);
                    if (status != 0) throw new System.ComponentModel.Win32Exception((int)status);
                    return value.ToString();
                }
                finally { Native.MsiCloseHandle(record); }
            }
            finally { Native.MsiCloseHandle(view); }
        }
        try
        {
            // Arguments evaluate left to right, so the properties are read in this order and the
            // first failure stops the rest.
            return new MsiMetadata(Property("ProductName"), Property("ProductVersion"),
                Property("ProductCode"), Property("UpgradeCode"));
        }
        finally { Native.MsiCloseHandle(database); }
    }

    /// <summary>
    /// Asks WinVerifyTrust about the file's signature. Result 0 returns "Trusted" and the single
    /// unsigned code returns "NotSigned"; every other result throws InvalidDataException with the
    /// code in hex.
    /// </summary>
    public string AuthenticodeStatus(string path)
    {
        // Disposal frees the unmanaged path and file block only after WinVerifyTrust returns,
        // because TrustData points into them.
        using var file = new TrustFile(path);
        var data = new TrustData(file.Pointer);
        var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        var result = Native.WinVerifyTrust(new IntPtr(-1), ref action, ref data);
        return result switch
        {
            unchecked((int)0x800B0100) => "NotSigned",
            0 => "Trusted",
            _ => throw new InvalidDataException($"Windows rejected the installer's signature or trust chain (0x{result:X8}).")
        };
    }

    /// <summary>
    /// Order matters. The product and running checks come first, then a handle allowing others only
    /// to read is held on the MSI through verification and launch. Verification runs on the thread
    /// pool, the running check is repeated, and msiexec receives the full path.
    /// </summary>
    public async Task<InstallationResult> InstallAsync(string msi, MsiRelease release, string log, CancellationToken ct)
    {
        var product = StudioProducts.Get(release.ProductId);
        // The product with Id "studio" is refused outright, so this method never installs or
        // updates it.
        if (product.Id == "studio") throw new StudioOperationException("Close Studio and run its verified MSI to update Studio itself; no in-use executable is overwritten.");
        if (IsApplicationRunning(product)) throw new StudioOperationException("Save your work and close the application before installing or updating. No process was closed.");
        ct.ThrowIfCancellationRequested();
        using var locked = new FileStream(msi, FileMode.Open, FileAccess.Read, FileShare.Read);
        await Task.Run(() =>
        {
            PackageSafety.VerifyFile(msi, release);
            PackageSafety.VerifyMetadata(Inspect(msi), release);
            // Throws for any trust result other than trusted or unsigned.
            AuthenticodeStatus(msi);
        }, ct).ConfigureAwait(false);
        // Repeated because the application could have been started while verification ran on
        // another thread.
        if (IsApplicationRunning(product)) throw new StudioOperationException("The application was opened during verification. Close it and retry.");
        return await RunMsiAsync(["/i", Path.GetFullPath(msi)], log, ct);
    }

    /// <summary>
    /// Only the freshly discovered record's product code reaches msiexec, never the caller's copy.
    /// </summary>
    public async Task<InstallationResult> UninstallAsync(ProductInstallation installation, string log, CancellationToken ct)
    {
        // Refresh discovery immediately before uninstalling. The cached record
        // must match exactly enough that a changed registration cannot target an
        // unrelated product code because of a GUID collision or tampering.
        var current = DiscoverManaged().SingleOrDefault(p => p.ProductId == installation.ProductId &&
            p.ProductCode == installation.ProductCode && p.Version == installation.Version)
            ?? throw new InvalidDataException("Managed installation changed; refresh before uninstalling.");
        // As with install, the product with Id "studio" is never removed here.
        if (current.ProductId == "studio") throw new StudioOperationException("Close Studio and use Windows Installed Apps to remove it.");
        if (IsApplicationRunning(StudioProducts.Get(current.ProductId))) throw new StudioOperationException("Save your work and close the application before uninstalling. No process was closed.");
        return await RunMsiAsync(["/x", current.ProductCode!], log, ct);
    }

    /// <summary>
    /// Shared launcher for install and uninstall. Cancellation is honored only before msiexec
    /// starts; afterwards the process is awaited with CancellationToken.None, so a started
    /// operation is always waited for. Its exit code is mapped by
    /// CatalogSecurity.InterpretMsiExitCode.
    /// </summary>
    private static async Task<InstallationResult> RunMsiAsync(string[] operation, string log, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        PackageSafety.RejectLinks(log);
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // An existing file stops the run before msiexec starts, so each operation needs a new log
        // path and no log is appended to or overwritten.
        if (File.Exists(log)) throw new IOException("An installation log already exists; use a fresh operation path.");
        var startInfo = BuildStartInfo(operation, log);
        using var process = Process.Start(startInfo) ?? throw new IOException("Windows Installer could not be started.");
        await process.WaitForExitAsync(CancellationToken.None);
        return CatalogSecurity.InterpretMsiExitCode(process.ExitCode);
    }

    /// <summary>
    /// Starts the recorded executable without the shell, using its install folder as the working
    /// directory. It first checks that the file exists and that its file name equals ExecutableName
    /// by ordinal, case-sensitive comparison.
    /// </summary>
    public void Open(ProductInstallation installation)
    {
        var product = StudioProducts.Get(installation.ProductId);
        PackageSafety.RejectLinks(installation.Executable);
        if (!File.Exists(installation.Executable) || Path.GetFileName(installation.Executable) != product.ExecutableName)
            throw new FileNotFoundException("Application executable is unavailable.");
        Process.Start(new ProcessStartInfo(installation.Executable)
        {
            UseShellExecute = false,
            WorkingDirectory = installation.Directory
        });
    }

    /// <summary>
    /// P/Invoke declarations; the MSI handles are uint values that callers release with
    /// MsiCloseHandle.
    /// </summary>
    private static class Native
    {
        [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern uint MsiOpenDatabase(string path, nint persist, out uint database);
        [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);
        [DllImport("msi.dll", ExactSpelling = true)]
        internal static extern uint MsiViewExecute(uint view, uint record);
        [DllImport("msi.dll", ExactSpelling = true)]
        internal static extern uint MsiViewFetch(uint view, out uint record);
        [DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern uint MsiRecordGetString(uint record, uint field,
            System.Text.StringBuilder? value, ref uint length);
        [DllImport("msi.dll", EntryPoint = "MsiGetProductInfoW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern uint MsiGetProductInfo(string product, string property,
            System.Text.StringBuilder? value, ref uint length);
        [DllImport("msi.dll", EntryPoint = "MsiQueryProductStateW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int MsiQueryProductState(string product);
        [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern uint MsiEnumRelatedProducts(string upgrade, uint reserved, uint index,
            System.Text.StringBuilder product);
        [DllImport("msi.dll", ExactSpelling = true)]
        internal static extern uint MsiCloseHandle(uint handle);
        [DllImport("wintrust.dll", ExactSpelling = true)]
        internal static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);
    }
    /// <summary>
    /// File block handed to WinVerifyTrust by pointer; field order follows the native layout, Size
    /// is its marshaled length and only Path is filled.
    /// </summary>
    private struct TrustFileInfo
    {
        public uint Size;
        public IntPtr Path, File, Subject;
    }

    /// <summary>
    /// Owns two unmanaged allocations: a UTF-16 copy of the full path and the marshaled
    /// TrustFileInfo pointing to it. Pointer stays valid until Dispose frees both.
    /// </summary>
    private sealed class TrustFile : IDisposable
    {
        private readonly IntPtr text;
        public IntPtr Pointer { get; }

        public TrustFile(string path)
        {
            // A relative path is resolved against the current directory before being copied to
            // unmanaged memory.
            text = Marshal.StringToCoTaskMemUni(Path.GetFullPath(path));
            var info = new TrustFileInfo { Size = (uint)Marshal.SizeOf<TrustFileInfo>(), Path = text };
            Pointer = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFileInfo>());
            // fDeleteOld is false because the block was just allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(info, Pointer, false);
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Pointer);
            Marshal.FreeCoTaskMem(text);
        }
    }

    /// <summary>
    /// Mirrors the native trust-data structure field for field, so the sequential layout and this
    /// order must be kept; Size reports the marshaled length to the API.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr Callback, Client;
        public uint UiChoice, Revocation, UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData, Url;
        public uint ProviderFlags, UiContext;
        public IntPtr SignatureSettings;
        /// <summary>
        /// Sets only size, the two choice fields, the file pointer and provider flags; every other
        /// field stays zero.
        /// </summary>
        public TrustData(IntPtr file)
        {
            Size = (uint)Marshal.SizeOf<TrustData>();
            UiChoice = 2; UnionChoice = 1; File = file;
            ProviderFlags = 8320;
        }
    }

    /// <summary>
    /// Arguments are added one by one to ArgumentList, so .NET quotes paths containing spaces
    /// instead of them being split from a single command string.
    /// </summary>
    public static ProcessStartInfo BuildStartInfo(string[] operation, string log)
    {
        // Invoke Windows Installer directly with fixed arguments and no shell;
        // no Repair/Modify or launch operation is exposed.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows Installer requires Windows.");
        // Accepts exactly two elements with /i or /x first; ["/x", "{guid}"] passes, while ["/i"]
        // or ["/f", path] throws.
        if (operation is not [var action, var argument] || action is not ("/i" or "/x"))
            throw new ArgumentException("Only one explicit install or uninstall operation is allowed.", nameof(operation));
        if (string.IsNullOrWhiteSpace(log) || !Path.IsPathFullyQualified(log))
            throw new ArgumentException("An absolute installation log path is required.", nameof(log));
        string target;
        if (action == "/i")
        {
            // Install targets must be absolute and end in .msi ignoring case, so C:\a\b.MSI is
            // accepted and a relative b.msi is not.
            if (string.IsNullOrWhiteSpace(argument) || !Path.IsPathFullyQualified(argument) ||
                !Path.GetExtension(argument).Equals(".msi", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("An absolute MSI path is required.", nameof(operation));
            target = Path.GetFullPath(argument);
        }
        else
        {
            // Any parsable non-empty GUID is rewritten in braced form, so
            // a1b2c3d4-0000-0000-0000-000000000001 becomes {a1b2c3d4-0000-0000-0000-000000000001}.
            if (!Guid.TryParse(argument, out var guid) || guid == Guid.Empty)
                throw new ArgumentException("A nonempty MSI product GUID is required.", nameof(operation));
            target = guid.ToString("B");
        }
        // msiexec.exe is taken from the System folder rather than found through PATH.
        var startInfo = new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe")) { UseShellExecute = false };
        // Fixed switches follow the action and target: basic UI without modal dialogs, no restart,
        // verbose logging to the full log path, reboot suppression and Restart Manager disabled;
        // the log path must directly follow /l*v.
        foreach (var value in new[] { action, target,
            "/qb-", "/norestart", "/l*v", Path.GetFullPath(log), "REBOOT=ReallySuppress",
            "MSIRESTARTMANAGERCONTROL=Disable" })
            startInfo.ArgumentList.Add(value);
        return startInfo;
    }
}
