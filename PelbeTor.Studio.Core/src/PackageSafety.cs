/*
 * Static path and file checks shared by the installer code. Child validates a name, resolves it
 * under a root and confirms containment and the absence of reparse points. Sha256, ReadSmallFile
 * and VerifyFile each re-check links before opening. VerifyFile and VerifyMetadata compare a file
 * and its MSI metadata against a catalog release, and they throw InvalidDataException on any
 * mismatch.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelbeTor.Studio.Core;

public static class PackageSafety
{
    public static void RejectLinks(string path)
    {
        var full = Path.GetFullPath(path);
        // Walks from the full path up through each parent to the volume root, and it skips entries
        // that do not exist yet.
        for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((Directory.Exists(current) || File.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Linked/reparse installation or cache paths are not permitted.");
    }

    public static bool Within(string path, string parent)
    {
        var child = Path.GetFullPath(path);
        var container = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A separator is appended to the parent, so "C:\cache2\x" is not inside "C:\cache". The
        // parent itself is not inside itself either.
        return child.StartsWith(container + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    public static void ValidateFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 || name != Path.GetFileName(name) ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.IndexOfAny(['<', '>', ':', '"', '|', '?', '*']) >= 0 ||
            name.Contains('/') || name.Contains('\\') || name == "." || name == ".." ||
            name.EndsWith('.') || name.EndsWith(' ') ||
            name.Any(char.IsControl))
            throw new InvalidDataException("Unsafe cache/package filename.");
        // Only the part before the first dot is tested, so "com1.txt" gives "COM1" and is rejected
        // as a device name.
        var basename = name.Split('.')[0].TrimEnd(' ', '.').Normalize(NormalizationForm.FormKC).ToUpperInvariant();
        if (basename is "CON" or "PRN" or "AUX" or "NUL" ||
            (basename.Length == 4 && (basename.StartsWith("COM") || basename.StartsWith("LPT")) &&
             basename[3] is >= '0' and <= '9'))
            throw new InvalidDataException("Reserved Windows filename.");
    }

    public static string Child(string root, string name)
    {
        ValidateFileName(name);
        var path = Path.GetFullPath(Path.Combine(root, name));
        // The resolved path is checked again, even though the name was validated, before it is
        // returned.
        if (!Within(path, root)) throw new InvalidDataException("Package path escaped its root.");
        RejectLinks(path);
        return path;
    }

    public static string Sha256(string path)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public static byte[] ReadSmallFile(string path, int limit)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The first check rejects files that are already too large. The loop also bounds the bytes
        // actually read, in case the file grows after Length is read.
        if (stream.Length > limit) throw new InvalidDataException("File exceeds its declared bound.");

        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            if (buffer.Length + read > limit) throw new InvalidDataException("File exceeded its bound while being read.");
            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    public static void VerifyFile(string path, MsiRelease release)
    {
        RejectLinks(path);
        var info = new FileInfo(path);
        // Sha256 returns uppercase hex, so the catalog hash is compared without regard to case.
        if (!info.Exists || info.Length != release.Bytes || !Sha256(path).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installer length or SHA256 differs from the trusted catalog.");
    }

    public static void VerifyMetadata(MsiMetadata metadata, MsiRelease release)
    {
        var definition = StudioProducts.Get(release.ProductId);
        // The GUIDs are compared as parsed values, so differences in letter case or braces do not
        // matter. A release ProductCode that cannot be parsed throws FormatException.
        if (metadata.ProductName != definition.Name ||
            CatalogSecurity.ParseVersion(metadata.ProductVersion) != CatalogSecurity.ParseVersion(release.Version) ||
            !Guid.TryParse(metadata.ProductCode, out var productCode) ||
            productCode != Guid.Parse(release.ProductCode) ||
            !Guid.TryParse(metadata.UpgradeCode, out var upgradeCode) ||
            upgradeCode != Guid.Parse(definition.UpgradeCode))
            throw new InvalidDataException("MSI product, version, ProductCode or UpgradeCode does not match the trusted release.");
    }
}
