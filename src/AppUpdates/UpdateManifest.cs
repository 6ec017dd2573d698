/*
 * Signs release descriptions and checks signed update manifests before they are accepted. Sign
 * validates a release, serializes it as camelCase JSON, signs those bytes with RSA-PSS over
 * SHA-256, and wraps the base64 payload and signature in a two-field envelope. Verify reverses
 * this. It bounds and strictly parses the envelope, verifies the signature with the PEM public key
 * before reading any release data, then rebuilds the release and applies the same Validate rules
 * that Sign uses. Every rejection surfaces as an UpdateError built by Invalid, and parsing and
 * crypto exceptions are mapped to generic codes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AppUpdates;

public sealed record UpdateRelease(int Schema, string App, string Platform, string Version, long Length, string Sha256, string PayloadPath, string Compatibility, bool RequiresMaintenance);
public sealed record VerifiedRelease(UpdateRelease Release, string Envelope);

public static class UpdateManifest
{
    private static readonly string[] EnvelopeFields = ["payload", "signature"];
    /// <summary>
    /// Names must equal the camelCase property names that JsonOptions produces for UpdateRelease,
    /// because CheckFields requires each listed name exactly once. Any mismatch makes Verify reject
    /// Sign's own output.
    /// </summary>
    private static readonly string[] ReleaseFields = ["schema", "app", "platform", "version", "length", "sha256", "payloadPath", "compatibility", "requiresMaintenance"];
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Checked against both the character count and the UTF-8 byte count of the envelope, so
    /// multi-byte text cannot slip past the bound.
    /// </summary>
    internal const int MaximumEnvelopeBytes = 64 * 1024;
    /// <summary>
    /// Decode turns this into a base64 ceiling of (16384+2)/3*4 = 21848 characters.
    /// </summary>
    private const int MaximumPayloadBytes = 16 * 1024;
    private const long MaximumExecutableBytes = 1024L * 1024 * 1024;

    public static string Sign(UpdateRelease release, RSA key)
    {
        ArgumentNullException.ThrowIfNull(release);
        ArgumentNullException.ThrowIfNull(key);
        // Passing the release's own App and Platform means only the supported-identity and field
        // rules are enforced here.
        Validate(release, release.App, release.Platform);
        // Same 2048–8192 bit range that Verify demands, so a manifest signed with an out-of-range
        // key could never verify.
        if (key.KeySize < 2048 || key.KeySize > 8192)
            throw Invalid("signature", "The update signing key is unsupported.");
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, JsonOptions);
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }

    public static VerifiedRelease Verify(string envelope, string publicKeyPem, string app, string platform)
    {
        ValidateIdentity(app, platform);
        if (string.IsNullOrEmpty(envelope) || envelope.Length > MaximumEnvelopeBytes ||
            Encoding.UTF8.GetByteCount(envelope) > MaximumEnvelopeBytes)
            throw Invalid("manifest", "The update manifest is empty or exceeds its size limit.");
        try
        {
            using var document = ParseObject(envelope, EnvelopeFields);
            var payload = Decode(document.RootElement.GetProperty("payload"), MaximumPayloadBytes);
            // 1024 bytes is the signature size for the largest accepted 8192-bit key.
            var signature = Decode(document.RootElement.GetProperty("signature"), 1024);
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(publicKeyPem);
                // PSS signature length must equal the modulus size, for example 256 bytes for a
                // 2048-bit key.
                if (rsa.KeySize < 2048 || rsa.KeySize > 8192 || signature.Length != rsa.KeySize / 8 ||
                    !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                    throw Invalid("signature", "The update signature could not be verified.");
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            { throw Invalid("signature", "The update signature could not be verified."); }
            // The payload JSON is parsed only after its bytes have passed signature verification.
            using var releaseDocument = ParseObject(payload, ReleaseFields);
            var root = releaseDocument.RootElement;
            // TryGetInt32 and TryGetInt64 fail on fractional or out-of-range numbers, while a
            // non-number value throws InvalidOperationException, which the outer catch maps.
            if (!root.GetProperty("schema").TryGetInt32(out var schema) ||
                !root.GetProperty("length").TryGetInt64(out var length))
                throw Invalid("manifest", "The update manifest contains invalid numbers.");
            var release = new UpdateRelease(schema, ReadString(root, "app"),
                ReadString(root, "platform"), ReadString(root, "version"), length,
                ReadString(root, "sha256"), ReadString(root, "payloadPath"),
                ReadString(root, "compatibility"), root.GetProperty("requiresMaintenance").GetBoolean());
            Validate(release, app, platform);
            // Keeps the exact envelope text received alongside the parsed release.
            return new(release, envelope);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or ArgumentException or OverflowException)
        { throw Invalid("manifest", "The update manifest has an unsupported or malformed format."); }
    }

    internal static void ValidateIdentity(string app, string platform)
    {
        // Accepted pairs are customer/win-x64, technician/win-x64 and technician/linux-x64.
        var supported = app is "customer" or "technician" &&
                        (platform == "win-x64" || (app == "technician" && platform == "linux-x64"));
        if (!supported) throw Invalid("identity", "This application or platform does not support automatic updates.");
    }

    private static void Validate(UpdateRelease release, string app, string platform)
    {
        ValidateIdentity(app, platform);
        if (release.Schema != 1) throw Invalid("schema", "The update requires a newer updater format.");
        if (release.App != app || release.Platform != platform)
            throw Invalid("identity", "The update belongs to a different application or platform.");
        // The regex allows three dot-separated parts without leading zeros, up to five digits
        // each. The split then caps each part at 65535, so "1.99999.0" matches the regex but is
        // rejected.
        if (release.Version is null || !Regex.IsMatch(release.Version, @"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z", RegexOptions.CultureInvariant) ||
            release.Version.Split('.').Any(part => int.Parse(part, CultureInfo.InvariantCulture) > ushort.MaxValue))
            throw Invalid("version", "The update version is invalid.");
        if (release.Length <= 0 || release.Length > MaximumExecutableBytes)
            throw Invalid("length", "The update payload size is outside the supported limit.");
        if (release.Sha256 is null || !Regex.IsMatch(release.Sha256, @"\A[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant))
            throw Invalid("hash", "The update payload checksum is invalid.");
        // Each app accepts exactly one runtime tag, and anything else is reported as needing a
        // manual upgrade.
        var expectedCompatibility = app == "customer" ? "support-runtime-1" : "technician-runtime-1";
        if (release.Compatibility != expectedCompatibility)
            throw Invalid("compatibility", "This update requires a manual compatibility upgrade.");
        var executable = app == "customer" ? "SupportApp.exe" : platform == "win-x64" ? "TechnicianApp.exe" : "TechnicianApp";
        // For example, technician on linux-x64 at version 2.1.0 must point to
        // /updates/technician/2.1.0/linux-x64/TechnicianApp.
        var expectedPath = $"/updates/{app}/{release.Version}/{platform}/{executable}";
        if (release.PayloadPath != expectedPath)
            throw Invalid("path", "The update payload path is not an approved immutable release path.");
    }

    private static string ReadString(JsonElement root, string field) => root.GetProperty(field).GetString() ?? throw Invalid("manifest", "The update manifest contains a missing value.");
    private static byte[] Decode(JsonElement element, int limit)
    {
        var text = element.GetString();
        // Rejects oversized text before decoding, since base64 needs 4 characters per 3 bytes.
        if (text is null || text.Length == 0 || text.Length > (limit + 2) / 3 * 4)
            throw Invalid("manifest", "An update manifest field exceeds its size limit.");
        var value = Convert.FromBase64String(text);
        // The round-trip comparison admits only canonical base64, so padding variants or embedded
        // whitespace that FromBase64String tolerates are refused.
        if (value.Length > limit || Convert.ToBase64String(value) != text)
            throw Invalid("manifest", "An update manifest field has an invalid encoding.");
        return value;
    }
    private static JsonDocument ParseObject(string json, string[] fields) =>
        CheckFields(JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 }), fields);
    private static JsonDocument ParseObject(byte[] json, string[] fields) =>
        CheckFields(JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 }), fields);
    private static JsonDocument CheckFields(JsonDocument document, string[] fields)
    {
        try
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw Invalid("manifest", "The update manifest must contain an object.");
            // Ordinal comparison makes field names case-sensitive, and a failed Add signals a
            // repeated name.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
                if (!fields.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
                    throw Invalid("manifest", "The update manifest contains duplicate or unsupported fields.");
            // With unknown and duplicate names already rejected, an equal count means every
            // required field is present.
            if (seen.Count != fields.Length) throw Invalid("manifest", "The update manifest is incomplete.");
            return document;
        }
        catch { document.Dispose(); throw; }
    }
    /// <summary>
    /// Every UpdateError carries the short code, a user-facing message and the same fixed retry
    /// guidance.
    /// </summary>
    private static UpdateError Invalid(string code, string message) =>
        new(code, message, "Retry checking for updates. If this persists, use the official download portal at https://support.vendor.example (TCP 443) and contact support.");
}

public sealed record UpdateContext(string App, string Platform, string PublicKeyPem, string ExecutablePath, bool CustomerMachine = false);
