using System.Text.Json;
using System.Text.Json.Serialization;

namespace Eltatra.Core;

/// <summary>
/// The manifest.json that sits beside disk.raw.gz; fields other than the archive hash are kept in
/// TemplateRelease.Manifest and ignored here.
/// </summary>
public sealed record TemplateManifest([property: JsonPropertyName("archive_sha256")] string ArchiveSha256);

public sealed record TemplateRelease(string Version, string Url, long Size, JsonElement Manifest, TemplateManifest ManifestFields);

/// <summary>
/// The signed template feed: the same envelope as the update feed, one per channel.
/// </summary>
public static class TemplateFeed
{
    public static string Url(string channel) => UpdateFeed.Base + channel + "/template.json";

    public static TemplateRelease Parse(byte[] feed, string key)
    {
        TemplateRelease r;
        try
        {
            // The payload is verified as raw bytes before any field of it is read.
            var payload = LicenseVerifier.VerifiedFeed(feed, key)
                ?? throw new WorkspaceException("模板信息签名无效，已忽略。");
            using var body = JsonDocument.Parse(payload);
            var root = body.RootElement;
            var manifest = root.GetProperty("manifest").Clone();
            r = new TemplateRelease(root.GetProperty("version").GetString()!, root.GetProperty("url").GetString()!,
                root.GetProperty("size").GetInt64(), manifest, manifest.Deserialize<TemplateManifest>()!);
        }
        catch (WorkspaceException) { throw; }
        catch (Exception) { throw new WorkspaceException("模板信息无效，已忽略。"); }
        // Same rules as an update release: https only, a real size, and a lowercase hex hash that
        // compares as a plain string with the downloader's.
        if (!Uri.TryCreate(r.Url, UriKind.Absolute, out var link) || link.Scheme != "https" || r.Size < 1 ||
            r.ManifestFields.ArchiveSha256 is not { Length: 64 } hash || !hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') ||
            string.IsNullOrEmpty(r.Version))
            throw new WorkspaceException("模板信息字段无效，已忽略。");
        return r;
    }
}
