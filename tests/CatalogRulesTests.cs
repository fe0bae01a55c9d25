using System.Security.Cryptography;
using PelbeTor.Studio.Core;

namespace PelbeTor.Studio.Tests;

/// <summary>The rules the catalog check rests on, through StudioManager.RefreshAsync.</summary>
public class CatalogRulesTests
{
    [Fact]
    public async Task RefusesABadSignatureARollbackAndAReusedSequence()
    {
        using var h = new Harness();
        using var stranger = RSA.Create(2048);
        // Signed by a key the trust file does not name, so the refusal must come from the
        // signature check.
        h.Serve(Harness.Feed, h.Envelope(Harness.Catalog(20), stranger));
        var snapshot = await h.Manager.RefreshAsync();
        Assert.Equal("Rejected", snapshot.Trust);
        Assert.Contains("signature does not match", snapshot.MessageEn);

        h.Serve(Harness.Feed, h.Envelope(Harness.Catalog(21)));
        Assert.Equal("Verified", (await h.Manager.RefreshAsync()).Trust);
        // The same bytes at the same sequence are accepted again.
        Assert.Equal("Verified", (await h.Manager.RefreshAsync()).Trust);

        // New bytes under 21, the sequence already accepted, count as sequence reuse, not as an
        // update.
        h.Serve(Harness.Feed, h.Envelope(Harness.Catalog(21, h.Package("prime", "1.0.0"))));
        Assert.Contains("sequence reuse", (await h.Manager.RefreshAsync()).MessageEn);
        // 20 is below the accepted 21, so it is a rollback, and nothing in the rejected snapshot
        // may be installable.
        h.Serve(Harness.Feed, h.Envelope(Harness.Catalog(20)));
        snapshot = await h.Manager.RefreshAsync();
        Assert.Equal("Rejected", snapshot.Trust);
        Assert.Contains("rollback", snapshot.MessageEn);
        Assert.All(snapshot.Products, p => Assert.False(p.CanInstall));
    }

    [Fact]
    public async Task RefusesExpiredAndFutureDatedCatalogs()
    {
        using var h = new Harness();
        var now = DateTimeOffset.UtcNow;
        // Already expired, issued ten minutes ahead, and a 91-day lifetime. Harness catalogs span
        // about 30 days and pass.
        foreach (var (issued, expires) in new[] { (now.AddDays(-10), now.AddMinutes(-1)), (now.AddMinutes(10), now.AddDays(10)), (now, now.AddDays(91)) })
        {
            h.Serve(Harness.Feed, h.Envelope(Harness.Catalog(20) with { IssuedUtc = issued, ExpiresUtc = expires }));
            var snapshot = await h.Manager.RefreshAsync();
            Assert.Equal("Rejected", snapshot.Trust);
            Assert.Contains("expired, future-dated", snapshot.MessageEn);
        }
    }

    [Fact]
    public async Task TheV4ChannelStartsAt19AndBeyondTheRetainedPredecessorCursor()
    {
        using var h = new Harness();
        const string v3 = "https://pelbetor.example/updates/studio/stable-v3.json";
        h.Trust(v3);
        var v3Feed = Path.Combine(h.Server, "updates", "studio", "stable-v3.json");
        h.Serve(v3, h.Envelope(Harness.Catalog(30)));
        Assert.Equal("Verified", (await h.Manager.RefreshAsync()).Trust);
        // The packaged trust names v4 with the same key, so the saved v3 trust moves to v4.
        File.Delete(v3Feed);
        h.Trust(Harness.Feed, h.Distribution);

        // 18 is below the v4 starting sequence of 19.
        h.Serve(Harness.Feed, h.Envelope(Harness.Catalog(18)));
        Assert.Contains("v4 requires sequence 19", (await h.Manager.RefreshAsync()).MessageEn);
        // 30 is the sequence accepted on v3, and v4 must go beyond it, so 31 is the first that
        // passes.
        h.Serve(Harness.Feed, h.Envelope(Harness.Catalog(30)));
        Assert.Contains("beyond the retained predecessor", (await h.Manager.RefreshAsync()).MessageEn);
        h.Serve(Harness.Feed, h.Envelope(Harness.Catalog(31)));
        Assert.Equal("Verified", (await h.Manager.RefreshAsync()).Trust);

        // A packaged v4 trust under another key leaves the saved v3 trust in force.
        using var other = RSA.Create(2048);
        h.Trust(Harness.Feed, h.Distribution, other);
        // The saved trust still names v3, whose feed file was deleted, so the refresh can only go
        // offline.
        Assert.Equal("Offline", (await h.Manager.RefreshAsync()).Trust);
    }

    [Fact]
    public async Task AnInvalidTrustFileAnUnreachableFeedAndAChangedKeyBlockUpdates()
    {
        using var h = new Harness();
        // Plain http makes the trust file itself invalid.
        h.Trust("http://pelbetor.example/updates/studio/stable-v4.json");
        var snapshot = await h.Manager.RefreshAsync();
        Assert.Equal("Rejected", snapshot.Trust);
        Assert.StartsWith("Publisher trust configuration is invalid", snapshot.MessageEn);

        // Trusted, but nothing is served yet, so the included catalog is shown offline.
        h.Trust(Harness.Feed);
        snapshot = await h.Manager.RefreshAsync();
        Assert.Equal("Offline", snapshot.Trust);
        Assert.Equal("Catálogo local / Included catalog", snapshot.SourceLabel);

        h.Publish(h.Package("prime", "1.0.0"));
        Assert.True((await h.Manager.RefreshAsync()).Products.Single(p => p.Definition.Id == "prime").CanInstall);
        using var other = RSA.Create(2048);
        // The key changes after the last refresh, so acting on that refresh must be refused until
        // Studio refreshes again.
        h.Trust(Harness.Feed, key: other);
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => h.Manager.ExecuteAsync("prime", ManagedAction.Install, null));
        Assert.Equal("Publisher trust changed; refresh Studio.", refused.Message);
    }
}
