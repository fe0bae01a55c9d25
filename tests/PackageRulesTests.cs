using System.Net;
using System.Text;
using PelbeTor.Studio.Core;

namespace PelbeTor.Studio.Tests;

/// <summary>CatalogSecurity, PackageSafety and InstallerDownloadCache rules that every install rests on.</summary>
public class PackageRulesTests
{
    [Fact]
    public void VersionsAreExactThreePartAndCompareNumerically()
    {
        // The first part is refused at 256, while the third still takes 65535. Leading zeros, two
        // or four parts, suffixes and null are refused.
        Assert.Equal(new Version(255, 0, 65535), CatalogSecurity.ParseVersion("255.0.65535"));
        foreach (var bad in new[] { "1.2", "1.2.3.4", "01.2.3", "256.0.0", "1.0.0-beta", null })
            Assert.Throws<InvalidDataException>(() => CatalogSecurity.ParseVersion(bad));
        // Numeric, not textual: 1.10.0 is newer than 1.9.0, and an equal version is not newer.
        Assert.True(CatalogSecurity.IsNewer("1.10.0", "1.9.0"));
        Assert.False(CatalogSecurity.IsNewer("1.9.0", "1.9.0"));
    }

    [Fact]
    public void OnlyHttpsOnTheOfficialHostIsPermitted()
    {
        // The host matches case-insensitively. The refused forms are plain http, a look-alike host
        // suffix, a non-default port, user info, a fragment, a backslash and a relative path.
        Assert.Equal("/a.json", CatalogSecurity.OfficialUri("https://PELBETOR.example/a.json").AbsolutePath);
        foreach (var bad in new[] { "http://pelbetor.example/a", "https://pelbetor.example.evil/a", "https://pelbetor.example:8443/a",
                     "https://user@pelbetor.example/a", "https://pelbetor.example/a#x", "https://pelbetor.example\\a", "a.json" })
            Assert.Throws<InvalidDataException>(() => CatalogSecurity.OfficialUri(bad));
    }

    [Fact]
    public void StrictJsonRefusesDuplicateAndUnknownProperties()
    {
        // Names must match exactly in camel case. A duplicate gives InvalidDataException, while an
        // unknown or differently cased name gives JsonException.
        Assert.Equal(3, CatalogSecurity.ReadStrict<CatalogCursor>("{\"sequence\":3,\"payloadSha256\":\"\"}"u8.ToArray()).Sequence);
        Assert.Throws<InvalidDataException>(() => CatalogSecurity.ReadStrict<CatalogCursor>("{\"sequence\":3,\"sequence\":4,\"payloadSha256\":\"\"}"u8.ToArray()));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => CatalogSecurity.ReadStrict<CatalogCursor>("{\"sequence\":3,\"payloadSha256\":\"\",\"extra\":1}"u8.ToArray()));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => CatalogSecurity.ReadStrict<CatalogCursor>("{\"Sequence\":3,\"payloadSha256\":\"\"}"u8.ToArray()));
    }

    [Fact]
    public void MsiExitCodesMapToSuccessRebootCancelOrFailure()
    {
        // 0 and 3010 succeed, 3010 asking for a reboot. 1602 is a cancel. 1641, 1618 and any other
        // code throw, and the code appears in the message.
        Assert.Equal(new InstallationResult(0, false, false), CatalogSecurity.InterpretMsiExitCode(0));
        Assert.True(CatalogSecurity.InterpretMsiExitCode(3010).RebootRequired);
        Assert.True(CatalogSecurity.InterpretMsiExitCode(1602).Cancelled);
        Assert.Contains("unexpected reboot", Assert.Throws<StudioOperationException>(() => CatalogSecurity.InterpretMsiExitCode(1641)).Message);
        Assert.Contains("in progress", Assert.Throws<StudioOperationException>(() => CatalogSecurity.InterpretMsiExitCode(1618)).Message);
        Assert.Contains("(1603)", Assert.Throws<StudioOperationException>(() => CatalogSecurity.InterpretMsiExitCode(1603)).Message);
    }

    [Fact]
    public void FileNamesAndPathsStayInsideTheirRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "cache");
        Assert.Equal(Path.Combine(root, "prime-1.0.0.msi"), PackageSafety.Child(root, "prime-1.0.0.msi"));
        // Separators, a colon, a trailing dot or space, parent references, empty names and
        // reserved device names are refused, with or without an extension.
        foreach (var bad in new[] { "..", "a/b.msi", "a:b.msi", "x.msi.", "x.msi ", "CON.msi", "com1", "LPT9.txt", "" })
            Assert.Throws<InvalidDataException>(() => PackageSafety.Child(root, bad));
        // "cache2" shares the prefix but is a sibling, and the root does not count as inside
        // itself. "a/../b" is normalized first.
        Assert.False(PackageSafety.Within(root + "2/x", root));
        Assert.False(PackageSafety.Within(root, root));
        Assert.True(PackageSafety.Within(Path.Combine(root, "a", "..", "b"), root));
    }

    [Fact]
    public void PackagesMustMatchTheirReleaseInBytesHashAndMetadata()
    {
        using var h = new Harness(trusted: false);
        var release = h.Package("prime", "1.0.0");
        var msi = Path.Combine(h.Server, "downloads", "prime-1.0.0.msi");
        PackageSafety.VerifyFile(msi, release);
        // A declared length one byte off is enough to refuse the file.
        Assert.Throws<InvalidDataException>(() => PackageSafety.VerifyFile(msi, release with { Bytes = release.Bytes + 1 }));
        Assert.Throws<InvalidDataException>(() => PackageSafety.VerifyFile(msi, release with { Sha256 = new string('0', 64) }));

        // A lower-case, unbraced ProductCode still matches, but "1.0" is not "1.0.0", and name and
        // UpgradeCode must match exactly.
        var metadata = new MsiMetadata("PelbeTor Prime", "1.0", release.ProductCode.ToLowerInvariant().Trim('{', '}'), release.UpgradeCode);
        Assert.Throws<InvalidDataException>(() => PackageSafety.VerifyMetadata(metadata, release));
        PackageSafety.VerifyMetadata(metadata with { ProductVersion = "1.0.0" }, release);
        Assert.Throws<InvalidDataException>(() => PackageSafety.VerifyMetadata(metadata with { ProductVersion = "1.0.0", ProductName = "PelbeTor Academy" }, release));
        Assert.Throws<InvalidDataException>(() => PackageSafety.VerifyMetadata(metadata with { ProductVersion = "1.0.0", UpgradeCode = StudioProducts.Get("academy").UpgradeCode! }, release));
    }

    [Fact]
    public async Task TheDownloadCacheRefusesWrongLengthTruncationAndRedirects()
    {
        using var h = new Harness(trusted: false);
        var release = h.Package("prime", "1.0.0");
        var bytes = File.ReadAllBytes(Path.Combine(h.Server, "downloads", "prime-1.0.0.msi"));
        var cache = Path.Combine(h.Root, "cache");
        async Task<string> Refusal(HttpResponseMessage answer)
        {
            // Answer returns this response for any request. Every refusal must also leave the
            // cache folder empty.
            using var downloads = new InstallerDownloadCache(cache, new Answer(answer));
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => downloads.DownloadAsync(release, null, CancellationToken.None));
            Assert.Empty(Directory.GetFiles(cache));
            return refused.Message;
        }
        HttpResponseMessage Body(byte[] body, bool declared = false)
        {
            var content = new ByteArrayContent(body);
            // Without a declared length the signed size has to be enforced while streaming. The
            // next lines cover a wrong declared length, an extra undeclared byte and a short body.
            if (!declared) content.Headers.ContentLength = null;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        }

        Assert.Equal("Unexpected installer Content-Length.", await Refusal(Body([.. bytes, 0], declared: true)));
        Assert.Equal("Installer stream exceeds signed length.", await Refusal(Body([.. bytes, 0])));
        Assert.Equal("Truncated installer download.", await Refusal(Body(bytes[..^1])));
        // A 302 is refused, not followed.
        Assert.Equal("Update redirects are forbidden.", await Refusal(new HttpResponseMessage(HttpStatusCode.Found)));
        var encoded = Body(bytes);
        encoded.Content.Headers.ContentEncoding.Add("gzip");
        Assert.Equal("Encoded update responses are not permitted.", await Refusal(encoded));
        // Right length but wrong bytes, so only the SHA256 check can refuse it.
        Assert.Equal("Installer length or SHA256 differs from the trusted catalog.", await Refusal(Body(Encoding.UTF8.GetBytes(new string('x', bytes.Length)))));
    }

    private sealed class Answer(HttpResponseMessage answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(answer);
    }
}
