/*
 * Tests for the template feed and downloader. Feed builds a signed envelope describing Archive,
 * Server answers with the archive and either honours or ignores a Range header, and Download can
 * plant a partial file under TemplateDownloader.PartName before running the downloader. Together
 * they cover signature and hash-format checks, fresh and resumed downloads, a restart when a range
 * is ignored, a part left by another release, and cleanup on a hash mismatch.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Eltatra.Core;

namespace Eltatra.Tests;

public class TemplateTests
{
    /// <summary>
    /// The key, the archive and its hash are made once and shared by every test in the class.
    /// </summary>
    static readonly (byte[] Private, string Public) Key = Support.NewKey();
    static readonly byte[] Archive = RandomNumberGenerator.GetBytes(3000);
    static readonly string Sha = Convert.ToHexStringLower(SHA256.HashData(Archive));

    /// <summary>
    /// The manifest sits inside the payload. The key argument lets a test sign with a key other
    /// than the one Parse checks against.
    /// </summary>
    static byte[] Feed(string sha, byte[]? key = null) => Support.Envelope(key ?? Key.Private,
        $$"""{"version":"2026.12","url":"https://updates.example/t/disk.raw.gz","size":{{Archive.Length}},"manifest":{"archive_sha256":"{{sha}}","os":"linux"} }""");

    [Fact]
    public void ParseVerifiesTheFeed()
    {
        var release = TemplateFeed.Parse(Feed(Sha), Key.Public);
        // Parse exposes the manifest's hash, the size and the version, and keeps the raw manifest
        // JSON including fields it does not map.
        Assert.Equal((Sha, 3000L, "2026.12"), (release.ManifestFields.ArchiveSha256, release.Size, release.Version));
        Assert.Contains("\"os\"", release.Manifest.GetRawText());
        // A feed signed by another key is refused, and so is a hash written in uppercase.
        Assert.Throws<WorkspaceException>(() => TemplateFeed.Parse(Feed(Sha, Support.NewKey().Private), Key.Public));
        Assert.Throws<WorkspaceException>(() => TemplateFeed.Parse(Feed(Sha.ToUpperInvariant()), Key.Public));
    }

    /// <summary>Serves the archive, honouring a Range request unless told to answer it with 200.</summary>
    static Handler Server(byte[] data, bool honourRange = true) => new(r =>
    {
        // From is the first byte asked for. A request without Range, or a server told to ignore
        // it, gets the whole archive with 200.
        var from = r.Headers.Range?.Ranges.First().From;
        if (from is not { } start || !honourRange) return new(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };
        var content = new ByteArrayContent(data[(int)start..]);
        // For the 3000-byte archive and From = 1000, this is bytes 1000-2999/3000 with the last
        // 2000 bytes as the body.
        content.Headers.ContentRange = new ContentRangeHeaderValue(start, data.Length - 1, data.Length);
        return new(HttpStatusCode.PartialContent) { Content = content };
    });

    static async Task<(string Folder, Handler Handler)> Download(Handler handler, byte[]? leftover = null)
    {
        var folder = Support.Temp();
        if (leftover is not null) File.WriteAllBytes(Path.Combine(folder, TemplateDownloader.PartName), leftover);
        await TemplateDownloader.DownloadAsync(new HttpClient(handler), TemplateFeed.Parse(Feed(Sha), Key.Public), folder, null, default, 1);
        return (folder, handler);
    }

    [Fact]
    public async Task AFreshDownloadIsVerifiedAndGetsItsManifest()
    {
        var (folder, handler) = await Download(Server(Archive));
        Assert.Equal(Archive, File.ReadAllBytes(Path.Combine(folder, "disk.raw.gz")));
        Assert.Contains(Sha, File.ReadAllText(Path.Combine(folder, "manifest.json")));
        // With no part file, the only request carries no Range header.
        Assert.Null(handler.Requests.Single().Headers.Range);
    }

    [Fact]
    public async Task ALeftoverPartResumesWithARangeRequest()
    {
        var (folder, handler) = await Download(Server(Archive), Archive[..1000]);
        // A 1000-byte leftover leads to a single request starting at byte 1000, and the joined
        // file equals the archive.
        Assert.Equal(1000, handler.Requests.Single().Headers.Range!.Ranges.First().From);
        Assert.Equal(Archive, File.ReadAllBytes(Path.Combine(folder, "disk.raw.gz")));
    }

    [Fact]
    public async Task AWholeAnswerToARangeRequestStartsOver()
    {
        // The leftover is zeros, not a true prefix. Since the final file still equals the archive,
        // the leftover was not kept when the whole file came with 200.
        var (folder, _) = await Download(Server(Archive, honourRange: false), new byte[1000]);
        Assert.Equal(Archive, File.ReadAllBytes(Path.Combine(folder, "disk.raw.gz")));
    }

    [Fact]
    public async Task AHashMismatchDeletesTheDownloadAndThrows()
    {
        var folder = Support.Temp();
        // Sixty-four 'c's form a well-formed hash that is not the archive's.
        var release = TemplateFeed.Parse(Feed(new string('c', 64)), Key.Public);
        await Assert.ThrowsAsync<WorkspaceException>(() => TemplateDownloader.DownloadAsync(new HttpClient(Server(Archive)), release, folder, null, default, 1));
        // Nothing is left in the folder, neither the finished archive nor a part.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task APartLeftByAnotherReleaseIsNotResumed()
    {
        var folder = Support.Temp();
        // This server sends only the first 1000 bytes with 200, so the download fails with an
        // IOException after writing part of the older release.
        var cut = new Handler(_ => new(HttpStatusCode.OK) { Content = new ByteArrayContent(Archive[..1000]) });
        await Assert.ThrowsAsync<IOException>(() => TemplateDownloader.DownloadAsync(new HttpClient(cut), TemplateFeed.Parse(Feed(Sha), Key.Public), folder, null, default, 1));
        var newer = RandomNumberGenerator.GetBytes(Archive.Length);
        var release = TemplateFeed.Parse(Feed(Convert.ToHexStringLower(SHA256.HashData(newer))), Key.Public);
        // A release with a different hash is downloaded afresh, so the file is all of newer and
        // not the old part followed by the rest.
        await TemplateDownloader.DownloadAsync(new HttpClient(Server(newer)), release, folder, null, default, 1);
        Assert.Equal(newer, File.ReadAllBytes(Path.Combine(folder, "disk.raw.gz")));
    }
}
