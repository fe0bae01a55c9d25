/*
 * Verifies a signed update catalog and checks each offered release against a fixed product list.
 * VerifyEnvelope parses the raw envelope strictly, checks an RSA-PSS SHA-256 signature with a
 * separately supplied public key, then validates the inner catalog. It also compares the catalog's
 * sequence and payload hash with a saved cursor to refuse rollback. Validate applies different
 * per-release rules to online catalogs (an HTTPS download URL) and offline ones (a bundled .msi
 * name). StudioProducts supplies the known ids and upgrade codes that releases must match, and the
 * other helpers vet HTTP responses and map Windows Installer exit codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelbeTor.Studio.Core;

public static class CatalogSecurity
{
    /// <summary>
    /// ReadStrict checks this 256 KiB cap before parsing, for the envelope and again for the
    /// decoded payload.
    /// </summary>
    public const int MaxEnvelopeBytes = 256 * 1024;
    /// <summary>
    /// A 4 GiB ceiling on a release's declared size; the L suffix keeps the product in long, since
    /// it exceeds int range.
    /// </summary>
    public const long MaxPackageBytes = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// Property names must match in camelCase and unknown members make deserialization fail; depth
    /// 24 matches the document parse in ReadStrict.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json=new(){PropertyNamingPolicy=System.Text.Json.JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=false,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,MaxDepth=24};

    public static Uri OfficialUri(string value)
    {
        // An explicit ":443" still passes because Port reports 443 either way. The backslash test
        // runs on the raw input string, not on the parsed Uri.
        if(!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme!="https"||!uri.Host.Equals("pelbetor.example",StringComparison.OrdinalIgnoreCase)||uri.Port!=443||uri.UserInfo.Length!=0||uri.Fragment.Length!=0||value.Contains('\\'))throw new InvalidDataException("Only HTTPS on pelbetor.example is permitted; redirects, credentials and fragments are forbidden.");
        return uri;
    }
    public static Version ParseVersion(string? text)
    {
        // Null becomes "" and fails. The regex forbids leading zeros and allows 3, 3 and 5 digits;
        // the numeric caps then tighten this. For example, "1.2.3" passes, while "1.02.3" and
        // "256.0.0" throw.
        if(!Regex.IsMatch(text??"",@"\A(0|[1-9]\d{0,2})\.(0|[1-9]\d{0,2})\.(0|[1-9]\d{0,4})\z",RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1))||!Version.TryParse(text,out var v)||v.Major>255||v.Minor>255||v.Build>65535)throw new InvalidDataException("An exact three-part MSI version is required.");
        return v;
    }
    /// <summary>
    /// Throws rather than returning false if either string is malformed; the comparison is numeric,
    /// so "1.10.0" is newer than "1.9.9".
    /// </summary>
    public static bool IsNewer(string offered,string installed)=>ParseVersion(offered)>ParseVersion(installed);
    /// <summary>
    /// Yields 64 uppercase hex characters.
    /// </summary>
    public static string Hash(byte[] value)=>Convert.ToHexString(SHA256.HashData(value));
    /// <summary>
    /// Hashes the DER public key, so the same key in differently wrapped PEM text gives the same
    /// fingerprint.
    /// </summary>
    public static string KeyFingerprint(string pem){using var key=ImportKey(pem);return Hash(key.ExportSubjectPublicKeyInfo());}
    private static RSA ImportKey(string pem)
    {
        // Rejects blank text, text over 8192 characters, and any text containing "PRIVATE KEY".
        if(string.IsNullOrWhiteSpace(pem)||pem.Length>8192||pem.Contains("PRIVATE KEY",StringComparison.Ordinal))throw new InvalidDataException("An independently trusted PUBLIC key is required.");
        // On any failure, including a key under 2048 bits, the key is disposed before rethrowing;
        // on success the caller owns and disposes it.
        var key=RSA.Create();try{key.ImportFromPem(pem.AsSpan());if(key.KeySize<2048)throw new CryptographicException("RSA key too small.");return key;}catch{key.Dispose();throw;}
    }
    public static T ReadStrict<T>(byte[] json)
    {
        if(json.Length>MaxEnvelopeBytes)throw new InvalidDataException("Catalog exceeds size limit.");
        // This tree is parsed only so Reject can scan it, because the serializer below would not
        // report duplicate names.
        using var doc=System.Text.Json.JsonDocument.Parse(json,new System.Text.Json.JsonDocumentOptions{MaxDepth=24});
        // A JSON null root deserializes to null and is turned into an exception.
        Reject<T>(doc.RootElement);return System.Text.Json.JsonSerializer.Deserialize<T>(json,Json)??throw new InvalidDataException("Empty catalog.");
    }
    internal static void Reject<T>(System.Text.Json.JsonElement element)
    {
        // Recurses through every object and array; names are compared ordinally, so "a" and "A"
        // count as distinct.
        if(element.ValueKind==System.Text.Json.JsonValueKind.Object){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var p in element.EnumerateObject()){if(!names.Add(p.Name))throw new InvalidDataException("Duplicate JSON property.");Reject<T>(p.Value);}}
        else if(element.ValueKind==System.Text.Json.JsonValueKind.Array)foreach(var item in element.EnumerateArray())Reject<T>(item);
    }
    public static VerifiedCatalog VerifyEnvelope(byte[] bytes,CatalogTrust trust,CatalogCursor cursor,DateTimeOffset now)
    {
        // Sequence 0 means no catalog was saved yet and requires an empty hash; a positive
        // sequence requires a 64-character hex hash.
        if(cursor is null||cursor.Sequence<0||cursor.PayloadSha256 is null||(cursor.Sequence==0&&cursor.PayloadSha256.Length!=0)||(cursor.Sequence>0&&!Regex.IsMatch(cursor.PayloadSha256,@"\A[0-9A-Fa-f]{64}\z")))throw new InvalidDataException("Invalid saved catalog cursor.");
        // Called only for its exception; the returned Uri is discarded.
        OfficialUri(trust.FeedUrl);
        // The 200000 limit applies to the base64 text, before decoding.
        var env=ReadStrict<SignedCatalogEnvelope>(bytes);if(env.Payload is null||env.Signature is null||env.Payload.Length>200000||env.Signature.Length>8192)throw new InvalidDataException("Invalid signed envelope.");
        var payload=Convert.FromBase64String(env.Payload);var signature=Convert.FromBase64String(env.Signature);
        using var key=ImportKey(trust.PublicKeyPem);
        // The signature covers the decoded payload bytes, not the base64 text.
        if(!key.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new CryptographicException("Catalog signature does not match the independently trusted key.");
        // The hash is taken over the exact signed bytes, which is the same form the cursor stores.
        var catalog=ReadStrict<StudioCatalog>(payload);Validate(catalog,true,now);var payloadHash=Hash(payload);
        // With cursor (5, H): sequence 4 is rejected, 5 with hash H is accepted as a replay of the
        // same catalog, 5 with another hash is rejected, and 6 is accepted. A cursor of 0 accepts
        // any sequence that Validate allows, which means 1 or more.
        if(catalog.Sequence<cursor.Sequence||(catalog.Sequence==cursor.Sequence&&cursor.PayloadSha256.Length>0&&!payloadHash.Equals(cursor.PayloadSha256,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Catalog rollback or sequence reuse detected.");
        return new(catalog,CatalogOrigin.SignedOnline,payloadHash,KeyFingerprint(trust.PublicKeyPem),payload,signature);
    }
    public static void Validate(StudioCatalog catalog,bool online,DateTimeOffset now)
    {
        // An empty release array passes; at most 12 releases are allowed.
        if(catalog.Schema!=1||catalog.Channel!="stable"||catalog.Sequence<1||catalog.Releases is null||catalog.Releases.Length>12)throw new InvalidDataException("Unsupported catalog schema, channel, sequence or count.");
        // Time checks run only online. Issue time may be up to 5 minutes ahead of now for clock
        // skew. A catalog issued now that expires in 91 days is rejected.
        if(online&&(catalog.IssuedUtc>now.AddMinutes(5)||catalog.ExpiresUtc<=now||catalog.ExpiresUtc<=catalog.IssuedUtc||catalog.ExpiresUtc>catalog.IssuedUtc.AddDays(90)))throw new InvalidDataException("Catalog is expired, future-dated or has excessive validity.");
        var seen=new HashSet<string>(StringComparer.Ordinal);
        foreach(var release in catalog.Releases){
            if(release is null)throw new InvalidDataException("Null catalog release.");
            // Get throws for unknown ids; calibration, dm, continuum and lab have no upgrade code,
            // so none of them can appear as a release.
            var product=StudioProducts.Get(release.ProductId);if(!seen.Add(release.ProductId)||product.UpgradeCode is null)throw new InvalidDataException("Duplicate or non-MSI product release.");
            // Both codes pass through Guid parsing, so braced and unbraced forms of the fixed
            // upgrade code compare equal.
            ParseVersion(release.Version);if(!Guid.TryParse(release.ProductCode,out var productCode)||productCode==Guid.Empty||!Guid.TryParse(release.UpgradeCode,out var upgradeCode)||upgradeCode!=Guid.Parse(product.UpgradeCode))throw new InvalidDataException("Unexpected product/upgrade code.");
            if(release.Bytes<1||release.Bytes>MaxPackageBytes||!Regex.IsMatch(release.Sha256??"",@"\A[0-9A-Fa-f]{64}\z"))throw new InvalidDataException("Invalid package size or SHA256.");
            if((release.NotesEs?.Length??0)>10000||(release.NotesEn?.Length??0)>10000)throw new InvalidDataException("Release notes too long.");
            // Online releases need exactly a download URL on the official host. Offline ones need
            // only a bare .msi name with no directory or colon, which is then passed to
            // PackageSafety.
            if(online){ if(release.BundledFile is not null||release.DownloadUrl is null)throw new InvalidDataException("Remote releases cannot introduce local files.");OfficialUri(release.DownloadUrl);} else {if(release.DownloadUrl is not null||release.BundledFile is null||release.BundledFile!=Path.GetFileName(release.BundledFile)||release.BundledFile.Contains(':')||!release.BundledFile.EndsWith(".msi",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid bundled MSI filename.");PackageSafety.ValidateFileName(release.BundledFile);}
        }
    }
    public static void ValidateResponse(HttpResponseMessage response)
    {
        // Redirects are checked before EnsureSuccessStatusCode so they raise this distinct
        // InvalidDataException rather than that method's error.
        var code=(int)response.StatusCode;if(code>=300&&code<400)throw new InvalidDataException("Update redirects are forbidden.");response.EnsureSuccessStatusCode();
        // Any Content-Encoding header, compressed or not, is refused.
        if(response.Content.Headers.ContentEncoding.Count!=0)throw new InvalidDataException("Encoded update responses are not permitted.");
    }
    /// <summary>
    /// 0 is success and 3010 is success with the second flag set; 1602 (user cancel) sets the third
    /// flag. 1641, 1618 and every other code throw StudioOperationException.
    /// </summary>
    public static InstallationResult InterpretMsiExitCode(int code)=>code switch
    {
        0=>new InstallationResult(0,false,false),3010=>new InstallationResult(3010,true,false),1602=>new InstallationResult(1602,false,true),
        1641=>throw new StudioOperationException("Installer initiated an unexpected reboot; stop and review the log."),
        1618=>throw new StudioOperationException("Another Windows Installer operation is in progress. Retry after it finishes."),
        _=>throw new StudioOperationException($"Windows Installer failed ({code}); inspect the retained installation log.")
    };
}
/// <summary>
/// A null UpgradeCode marks a product that Validate will not accept as a release.
/// </summary>
public sealed record ProductDefinition(string Id,string Name,string DescriptionEs,string DescriptionEn,string? ExecutableName,string? InstallFolder,string? UpgradeCode,string? DetailsUrl,bool WebOnly=false,bool AnnouncedOnly=false);
public static class StudioProducts
{
    /// <summary>
    /// Exact ordinal id match; a null or unknown id finds nothing and throws.
    /// </summary>
    public static ProductDefinition Get(string id)=>All.SingleOrDefault(x=>x.Id==id)??throw new InvalidDataException("Unknown Studio product.");
    /// <summary>
    /// Ten entries; six carry upgrade codes: resinatonce, prime, academy, legacy, legacy-original
    /// and studio.
    /// </summary>
    public static readonly IReadOnlyList<ProductDefinition> All=Array.AsReadOnly(new[]{
        new ProductDefinition("resinatonce","ResinAtOnce","DOSY, MwOSY y análisis de resinas con trazabilidad.","Traceable DOSY, MwOSY and resin analysis.","ResinAtOnce.exe","ResinAtOnce","{A8B45E61-7F6A-4E20-A932-F177E8B43810}","https://pelbetor.example/resinatonce"),
        new ProductDefinition("prime","PelbeTor Prime","Análisis avanzado de difusión y espectros de RMN.","Advanced diffusion and NMR spectrum analysis.","PelbeTorPrime.exe","PelbeTorPrime","{76CB4263-097A-4AF2-B094-98C1A66AC7B1}","https://pelbetor.example/prime"),
        new ProductDefinition("academy","PelbeTor Academy","Curso, taller de ocho decisiones y manuales de difusión sin conexión.","Offline diffusion course, eight-decision workshop and manuals.","PelbeTor.Academy.exe","PelbeTorAcademy","{27DEF9FF-0188-42C5-80B5-93C42EB6A994}","https://pelbetor.example/academy"),
        new ProductDefinition("legacy","PelbeTor Legacy","El espectro en el centro: difusión, referencias y modelos de forma.","Spectrum-first diffusion, references and shape models.","PelbeTor.exe","PelbeTorLegacy","{B986D104-2213-4AC9-B9E1-E587E9AFD87A}","https://pelbetor.example/legacy"),
        new ProductDefinition("legacy-original","PelbeTor Legacy Original","Flujo original en Visual Basic: ajuste de puntos, difusión, forma y tamaño, Wirtz y Chen.","Original Visual Basic workflow: point fitting, diffusion, shape and size, Wirtz and Chen.","PelbeTor.Legacy.exe","PelbeTorLegacyOriginal","{8B0073D9-7A2B-477C-875C-C0462A6EB620}","https://pelbetor.example/legacy-original"),
        new ProductDefinition("calibration","Spectrometer Calibration","Calibración del espectrómetro; herramientas y protocolos.","Spectrometer calibration tools and protocols.",null,null,null,"https://pelbetor.example/descarga"),
        new ProductDefinition("dm","PelbeTor DM","Línea anunciada; distribución todavía no disponible.","Announced product; distribution is not yet available.",null,null,null,"https://pelbetor.example/descarga",false,true),
        new ProductDefinition("continuum","PelbeTor Continuum","Línea anunciada; distribución todavía no disponible.","Announced product; distribution is not yet available.",null,null,null,"https://pelbetor.example/descarga",false,true),
        new ProductDefinition("lab","PelbeTor Laboratory","Laboratorio online: se abre en el navegador.","Online laboratory: opens in your browser.",null,null,null,"https://pelbetor.example/laboratorio",true),
        new ProductDefinition("studio","PelbeTor Studio","Gestión de la suite y actualizaciones verificadas.","Suite management and verified updates.","PelbeTorStudio.exe","PelbeTorStudio","{D2CC8C01-AF6D-49A8-B284-A22359AA7F3E}","https://pelbetor.example/descarga")
    });
}
