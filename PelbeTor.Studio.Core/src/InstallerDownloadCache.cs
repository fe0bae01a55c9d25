/*
 * Downloads an MSI release into a cache directory and returns a file path whose length and SHA-256
 * match the release. A cached file is reused only after it is re-verified. Otherwise the body is
 * streamed into a randomly named .partial file, verified, then moved onto the final name.
 * PackageSafety checks every path, and the one HttpClient is shared by all calls until Dispose.
 */
namespace PelbeTor.Studio.Core;

public sealed class InstallerDownloadCache(string cacheRoot, HttpMessageHandler? transport = null) : IDisposable
{
    private readonly string root = Path.GetFullPath(cacheRoot);
    /// <summary>
    /// Redirects are not followed and bodies are not decompressed, so the bytes counted and hashed
    /// are exactly the ones the server sent.
    /// </summary>
    private readonly HttpClient client = new(transport ?? new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.None
    }) { Timeout = TimeSpan.FromMinutes(40) };

    public async Task<string> DownloadAsync(MsiRelease release, IProgress<OperationProgress>? progress, CancellationToken ct)
    {
        CatalogSecurity.ParseVersion(release.Version);
        if (release.Bytes is < 1 or > CatalogSecurity.MaxPackageBytes || release.Sha256.Length != 64 ||
            !release.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid download contract.");

        var url = CatalogSecurity.OfficialUri(release.DownloadUrl ?? throw new InvalidDataException("No download URL."));
        PackageSafety.RejectLinks(root);
        Directory.CreateDirectory(root);
        PackageSafety.RejectLinks(root);
        // The name includes the product, the version and the uppercased hash, so a hash given in
        // any letter case maps to one cache file.
        var final = PackageSafety.Child(root, $"{release.ProductId}-{release.Version}-{release.Sha256.ToUpperInvariant()}.msi");
        if (File.Exists(final))
        {
            // A cached file that no longer matches throws here and stays in place; it is not
            // downloaded again.
            PackageSafety.VerifyFile(final, release);
            return final;
        }

        var drive = new DriveInfo(Path.GetPathRoot(root)!);
        // The package size plus 512 MiB must be free, so a 100 MiB package needs at least 612 MiB.
        if (drive.AvailableFreeSpace < release.Bytes + 512L * 1024 * 1024)
            throw new IOException("Insufficient free space for download and installer working files.");

        var temporary = PackageSafety.Child(root, Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            CatalogSecurity.ValidateResponse(response);
            if (response.Content.Headers.ContentLength is { } declared && declared != release.Bytes)
                throw new InvalidDataException("Unexpected installer Content-Length.");

            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
            {
                var buffer = new byte[128 * 1024];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) != 0)
                {
                    received = checked(received + read);
                    // Each chunk is counted before it is written, so no more than release.Bytes
                    // ever reach disk.
                    if (received > release.Bytes) throw new InvalidDataException("Installer stream exceeds signed length.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    progress?.Report(new OperationProgress("downloading", 100.0 * received / release.Bytes, received, release.Bytes));
                }
                if (received != release.Bytes) throw new InvalidDataException("Truncated installer download.");
                await output.FlushAsync(ct);
                output.Flush(true);
            }

            ct.ThrowIfCancellationRequested();
            progress?.Report(new OperationProgress("verifying", null, null, null));
            PackageSafety.VerifyFile(temporary, release);
            PackageSafety.RejectLinks(final);
            // The move does not overwrite, so it throws if the final name appeared in the
            // meantime; the finally block then removes the partial file.
            File.Move(temporary, final, false);
            return final;
        }
        finally
        {
            // After a successful move the partial file is gone, so this deletes it only after a
            // failure or cancellation.
            if (File.Exists(temporary))
            {
                PackageSafety.RejectLinks(temporary);
                File.Delete(temporary);
            }
        }
    }

    public void Dispose() => client.Dispose();
}
