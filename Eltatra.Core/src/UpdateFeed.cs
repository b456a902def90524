/*
 * Checks a signed update feed and installs the zip package it describes. Newer verifies the
 * signature, parses an UpdateRelease and validates its fields, and returns the release only when
 * its build code exceeds the running one. Sha256Hex produces the lowercase hex form that the
 * Sha256 field must have. Blocker reports why this folder cannot be updated. Stage extracts and
 * checks the package under .update and returns the path that Apply takes. Apply swaps the owned
 * paths for the staged ones, keeping backups, and Cleanup later removes the backups and the
 * staging folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Eltatra.Core;

/// <summary>
/// Signed update feed: build codes as major*10000+minor*100+build, Ed25519-verified release records, and archive hashing.
/// </summary>
public static class UpdateFeed
{
    public const string ProductionKey = "Bq8G7pRhOODACQPy9d14jjezxZpIV4d5tfi9qZyRnSw";
    public const string Base = "https://updates.example/updates/";
    public const string Platform = "windows-x64";
    /// <summary>
    /// Upper bound for the Size field checked in Newer.
    /// </summary>
    public const long MaxArchiveBytes = 2_000_000_000;

    /// A missing Build field counts as 0.
    public static int BuildNumber(Version v) =>
        v.Major * 10000 + v.Minor * 100 + Math.Max(0, v.Build);

    /// Signed feed candidate; null if not newer. Throws WorkspaceException on bad signature/platform/fields.
    public static UpdateRelease? Newer(byte[] feed, int currentBuild,
        string key = ProductionKey, string platform = Platform)
    {
        // A WorkspaceException is rethrown unchanged. Any other failure, such as malformed JSON,
        // becomes the same invalid-signature message.
        UpdateRelease r;
        try
        {
            var payload = LicenseVerifier.VerifiedFeed(feed, key)
                ?? throw new WorkspaceException("更新信息签名无效，已忽略。");
            r = JsonSerializer.Deserialize<UpdateRelease>(payload)!;
        }
        catch (WorkspaceException) { throw; }
        catch (Exception) { throw new WorkspaceException("更新信息签名无效，已忽略。"); }
        if (r.Platform != platform)
            throw new WorkspaceException("更新信息平台不符，已忽略。");
        // Requires an absolute https URL and exactly 64 lowercase hex characters, so uppercase
        // hashes are rejected. Size must be 1 to 2,000,000,000, build positive and version
        // non-empty.
        if (!Uri.TryCreate(r.Url, UriKind.Absolute, out var link) || link.Scheme != "https" ||
            r.Sha256.Length != 64 || !r.Sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') ||
            r.Size is < 1 or > MaxArchiveBytes || r.Build <= 0 || string.IsNullOrEmpty(r.Version))
            throw new WorkspaceException("更新信息字段无效，已忽略。");
        // An equal build yields null; only a strictly higher code counts as newer.
        return r.Build > currentBuild ? r : null;
    }

    public static string Sha256Hex(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(s));
    }
}

/// <summary>
/// Deserialized from the verified payload; each property maps to the lowercase JSON key named in
/// its attribute.
/// </summary>
public sealed record UpdateRelease(
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] int Build,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("published")] double Published);

/// <summary>
/// Prepare-then-swap install: stage extracts and validates the full set; apply moves app-owned paths to "*.old-update", moves the staged ones in, rolling back on any failure. Cleanup removes .update and the old files.
/// </summary>
public static class UpdateInstaller
{
    /// <summary>本程序自有的文件与文件夹，更新时整体替换。</summary>
    public static readonly string[] Owned = ["EltatraPuhuiAI.exe", "qemu", "check-host.ps1", "README.md"];
    public const string StagingFolder = ".update";
    public const string OldSuffix = ".old-update";

    public static string Staging(string appDir) => Path.Combine(appDir, StagingFolder);

    /// Non-null is the user-facing reason: programs opened straight from a zip run from %TEMP%, and folders that refuse writes cannot have their files replaced.
    public static string? Blocker(string appDir)
    {
        // Both paths are made full and compared as a case-insensitive prefix.
        var temp = Path.GetFullPath(Path.GetTempPath());
        if (Path.GetFullPath(appDir).StartsWith(temp, StringComparison.OrdinalIgnoreCase))
            return "程序是在压缩包里直接打开的，无法自动更新。请先解压。";
        try
        {
            // A random name cannot collide with an existing file. Creating and then deleting it
            // tests both rights that replacing files needs.
            var probe = Path.Combine(appDir, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return null;
        }
        catch (Exception) { return "程序所在文件夹没有写入权限，无法自动更新。请把程序放到 D:\\EltatraPuhuiAI 这类自己的文件夹。"; }
    }

    public static string Stage(string archive, string appDir, int build)
    {
        // Each build stages into its own subfolder, which is wiped first so leftovers from an
        // earlier attempt are not mixed in.
        var dest = Path.Combine(Staging(appDir), build.ToString());
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        Directory.CreateDirectory(dest);
        // The trailing separator stops a sibling such as .update\102030 from passing the prefix
        // check for .update\10203.
        var root = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
        using (var zip = ZipFile.OpenRead(archive))
            foreach (var entry in zip.Entries)
            {
                // GetFullPath resolves ".." segments, so an entry that would land outside dest is
                // rejected before that entry is written.
                var target = Path.GetFullPath(Path.Combine(dest, entry.FullName.Replace('\\', '/')));
                if (!target.StartsWith(root, StringComparison.Ordinal))
                    throw new WorkspaceException("更新包路径异常，已拒绝。");
                if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // With overwrite false, a duplicate entry name throws instead of replacing the
                // earlier file.
                entry.ExtractToFile(target, false);
            }
        // The package must contain a top-level EltatraPuhuiAI folder, and the required files
        // below are checked before anything live is touched.
        var stagedApp = Path.Combine(dest, "EltatraPuhuiAI");
        if (!File.Exists(Path.Combine(stagedApp, "EltatraPuhuiAI.exe")) ||
            !File.Exists(Path.Combine(stagedApp, "qemu", "qemu-system-x86_64.exe")) ||
            !File.Exists(Path.Combine(stagedApp, "qemu", "share", "edk2-x86_64-code.fd")))
            throw new WorkspaceException("更新包内容不完整，已忽略。");
        return stagedApp;
    }

    /// On any failure restores backed-up paths before throwing.
    public static void Apply(string appDir, string stagedApp)
    {
        // moved holds each live path that was backed up, and movedIn holds each path filled from
        // staging. On rollback the filled paths are removed first, so each backup can move back to
        // its original name.
        var moved = new List<(string Live, string Backup)>();
        var movedIn = new List<string>();
        try
        {
            foreach (var name in Owned)
            {
                var incoming = Path.Combine(stagedApp, name);
                // Owned names absent from the package are skipped, and the live copy stays in
                // place.
                if (!File.Exists(incoming) && !Directory.Exists(incoming)) continue;
                var live = Path.Combine(appDir, name);
                var backup = live + OldSuffix;
                // A backup left by an earlier run is removed so the move below does not collide
                // with it.
                Delete(backup);
                if (File.Exists(live)) { File.Move(live, backup); moved.Add((live, backup)); }
                else if (Directory.Exists(live)) { Directory.Move(live, backup); moved.Add((live, backup)); }
                if (File.Exists(incoming)) File.Move(incoming, live);
                else Directory.Move(incoming, live);
                movedIn.Add(live);
            }
        }
        catch (Exception e)
        {
            foreach (var live in movedIn) try { Delete(live); } catch { }
            foreach (var (live, backup) in moved) try
            {
                if (File.Exists(backup)) File.Move(backup, live); else Directory.Move(backup, live);
            }
            catch { }
            // The original failure message is appended for the user.
            throw new WorkspaceException("更新失败，已还原旧版本：" + e.Message);
        }
    }

    public static void Cleanup(string appDir)
    {
        foreach (var name in Owned)
            try { Delete(Path.Combine(appDir, name + OldSuffix)); } catch { }
        try { if (Directory.Exists(Staging(appDir))) Directory.Delete(Staging(appDir), true); } catch { }
    }

    static void Delete(string path)
    {
        // A missing path is left alone; directories are removed recursively.
        if (File.Exists(path)) File.Delete(path);
        else if (Directory.Exists(path)) Directory.Delete(path, true);
    }
}
