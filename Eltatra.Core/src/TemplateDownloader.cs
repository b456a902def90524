/*
 * Downloads a multi-gigabyte template archive into a folder by resumable, retried HTTP requests,
 * and accepts it only after a SHA-256 match. DownloadAsync first compares the files already on
 * disk with the release's manifest text. It then calls ResumeAsync until the .part file reaches
 * release.Size, hashes that file and renames it to the archive. Each ResumeAsync call takes its
 * resume offset from the .part length alone, so retries share no state beyond that file.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Eltatra.Core;

/// <summary>
/// 官网模板的续传下载。档案有数 GB，若每次断线都从头下载，可能永远下不完。已下载的部分存在档案旁边的 .part 文件里，每满 1 MB 写入一次；续传点就是它的大小，无需另存，也不会丢失。下载完整后对整个文件计算散列，不符便删除重来：别的版本留下的半成品不续接，校验不过的档案不采用。
/// </summary>
public static class TemplateDownloader
{
    /// <summary>一段无字节过去这么久便断开；半开的连接不会自行出错。</summary>
    public static TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    public const string PartName = "disk.raw.gz.part";

    /// <summary>下至 <paramref name="folder"/>，得校验后的档案。</summary>
    public static async Task<string> DownloadAsync(HttpClient http, TemplateRelease release,
        string folder, IProgress<(long, long)>? progress, CancellationToken ct, int attempts = 30)
    {
        Directory.CreateDirectory(folder);
        var manifestPath = Path.Combine(folder, "manifest.json");
        var archive = Path.Combine(folder, "disk.raw.gz");
        var part = Path.Combine(folder, PartName);

        // 清单与本次发布不同时丢弃旧文件：别的版本留下的半成品不能续接，接上去只会得到损坏的磁盘。
        if (File.Exists(manifestPath) &&
            File.ReadAllText(manifestPath) != release.Manifest.GetRawText())
        {
            File.Delete(manifestPath);
            File.Delete(archive);
            File.Delete(part);
        }

        var want = release.ManifestFields.ArchiveSha256;
        // The length is checked before hashing, so a wrong-sized file is rejected without reading
        // gigabytes.
        if (File.Exists(archive) && new FileInfo(archive).Length == release.Size
                                 && Hash(archive) == want)
        { // 已与发布信息一致
            File.WriteAllText(manifestPath, release.Manifest.GetRawText());
            return folder;
        }
        File.Delete(archive);
        // The manifest is written before any byte arrives, so a partial file left by an interrupted
        // download is discarded above when a different release is started.
        File.WriteAllText(manifestPath, release.Manifest.GetRawText());

        // attempt counts ResumeAsync calls. With the default 30, failures 1 to 29 wait 2 s, 4 s
        // and so on, capped at 30 s from attempt 15, and the 30th propagates. An
        // OperationCanceledException while ct is not cancelled comes from the stall timer and is
        // retried. WorkspaceException and any other type propagate at once.
        var attempt = 1;
        while (true)
        {
            try
            {
                await ResumeAsync(http, release, part, progress, ct);
                break;
            }
            catch (Exception e) when (!ct.IsCancellationRequested && attempt < attempts &&
                e is HttpRequestException or IOException or OperationCanceledException)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * attempt)), ct);
            }
            attempt++;
        }

        // A mismatch also deletes the manifest, so the next call starts from zero.
        if (Hash(part) != want)
        {
            File.Delete(part);
            File.Delete(manifestPath);
            throw new WorkspaceException("模板下载后校验失败，已删除，请重试。");
        }
        File.Move(part, archive, true);
        return folder;
    }

    async static Task ResumeAsync(HttpClient http, TemplateRelease release, string part,
        IProgress<(long, long)>? progress, CancellationToken ct)
    {
        // The resume offset is the .part length: 1,048,576 bytes on disk sends "Range:
        // bytes=1048576-".
        var from = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (from > release.Size) { File.Delete(part); from = 0; } // 正常不会出现；出现说明文件已异常，从头下载。
        if (from == release.Size) return; // 已下载完整，只待校验散列。
        using var request = new HttpRequestMessage(HttpMethod.Get, release.Url);
        if (from > 0) request.Headers.Range = new RangeHeaderValue(from, null);

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed instead of
        // buffered in memory.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // 服务器没有按续传请求返回部分内容，而是返回了整个文件：从零写起；若追加在已有部分之后，档案会损坏且永远校验不过。
        if (response.StatusCode == System.Net.HttpStatusCode.OK) from = 0;
        else if (response.StatusCode == System.Net.HttpStatusCode.PartialContent &&
                 response.Content.Headers.ContentRange?.From == from) { }
        else throw new HttpRequestException("模板下载服务暂不可用（HTTP " + (int)response.StatusCode + "）。");

        using var source = await response.Content.ReadAsStreamAsync(ct);
        // Create truncates when restarting from zero; Append continues after the existing bytes.
        await using var sink = new FileStream(part, from == 0 ? FileMode.Create : FileMode.Append,
            FileAccess.Write, FileShare.None, 1024 * 1024);

        var buffer = new byte[1024 * 1024];
        var done = from;
        var lastReport = 0L;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        while (true)
        {
            // Every read restarts the timer, so StallTimeout bounds the gap between chunks, not
            // the whole download. Writes use ct alone.
            cts.CancelAfter(StallTimeout);
            var read = await source.ReadAsync(buffer, cts.Token);
            if (read == 0) break;
            done += read;
            // WorkspaceException is not in the retry filter, so this stops the download instead of
            // retrying.
            if (done > release.Size) throw new WorkspaceException("模板大小与签名信息不符，已停止。");
            await sink.WriteAsync(buffer.AsMemory(0, read), ct);
            // 8L << 20 is 8,388,608 bytes, so progress is reported at most once per 8 MiB, plus
            // one final report.
            if (done - lastReport >= 8L << 20)
            {
                lastReport = done;
                progress?.Report((done, release.Size));
            }
        }
        progress?.Report((done, release.Size));
        // 连接中途结束时并不报错，与完整读完无法区分，只能靠字节计数判断。
        if (done != release.Size) throw new IOException("连接中断，继续下载。");
    }

    /// <summary>
    /// The result is lowercase hex, compared by exact string equality with ArchiveSha256.
    /// </summary>
    static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
