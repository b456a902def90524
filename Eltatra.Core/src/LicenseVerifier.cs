using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Eltatra.Core;

/// <summary>
/// What a licence token grants, in unix seconds: Exp is how long it stays valid offline,
/// ExpLicense is when the licence itself ends.
/// </summary>
public sealed record LicenseClaims(
    [property: JsonPropertyName("exp")] long Exp,
    [property: JsonPropertyName("exp_license")] long ExpLicense,
    [property: JsonPropertyName("node")] string? Node);

/// <summary>
/// Ed25519 checks shared by licence tokens and the signed feeds. Everything signed is verified as
/// raw bytes before a single field of it is read.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>Null for null or malformed text, so callers treat both as a bad signature.</summary>
    public static byte[]? DecodeBase64Url(string? text)
    {
        if (text is null) return null;
        try { return Base64Url.DecodeFromChars(text); }
        catch (FormatException) { return null; }
    }

    /// <summary>The payload bytes when sig is a valid signature of them by key, else null.</summary>
    public static byte[]? Verified(string? payload, string? sig, string key)
    {
        var data = DecodeBase64Url(payload);
        var signature = DecodeBase64Url(sig);
        var publicKey = DecodeBase64Url(key);
        if (data is null || signature is null || publicKey is null ||
            signature.Length != Ed25519.SignatureSize || publicKey.Length != Ed25519.PublicKeySize)
            return null;
        return Ed25519.Verify(signature, 0, publicKey, 0, data, 0, data.Length) ? data : null;
    }

    /// <summary>
    /// A signed feed is {"payload", "sig"}, both base64url: its payload bytes when the signature
    /// holds, else null. Malformed JSON throws.
    /// </summary>
    public static byte[]? VerifiedFeed(byte[] feed, string key)
    {
        using var doc = JsonDocument.Parse(feed);
        return Verified(doc.RootElement.GetProperty("payload").GetString(), doc.RootElement.GetProperty("sig").GetString(), key);
    }

    /// <summary>A token is "payload.signature", both base64url; the payload holds the claims.</summary>
    public static LicenseClaims Verify(string token, string publicKey)
    {
        var parts = token.Split('.');
        var payload = parts.Length == 2 ? Verified(parts[0], parts[1], publicKey) : null;
        if (payload is null) throw new WorkspaceException("授权凭据无效或已被篡改，请重新激活。");
        try { return JsonSerializer.Deserialize<LicenseClaims>(payload) ?? throw new JsonException(); }
        catch (JsonException) { throw new WorkspaceException("授权凭据格式无效，请重新激活。"); }
    }
}
