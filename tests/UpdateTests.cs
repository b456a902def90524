/*
 * Tests for updating the desktop program: the signed update feed, staging a zipped package and
 * swapping it into the app folder, and the background controller that downloads and stages a newer
 * build. Release writes one feed entry whose hash, size, platform and url can be changed, and Zip
 * builds a package whose files hold their own paths. RunAsync drives the controller against a fake
 * server until it has either staged a build or written a note.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Eltatra.Core;

namespace Eltatra.Tests;

public class UpdateTests
{
    static readonly (byte[] Private, string Public) Key = Support.NewKey();

    /// <summary>
    /// Without a sha, the entry carries 64 'a's as its hash.
    /// </summary>
    static string Release(int build, string sha = "", long size = 1, string platform = UpdateFeed.Platform, string url = "https://updates.example/a.zip") =>
        $$"""{"platform":"{{platform}}","version":"1.{{build}}","build":{{build}},"url":"{{url}}","sha256":"{{(sha.Length == 0 ? new string('a', 64) : sha)}}","size":{{size}},"notes":"","published":0}""";

    [Fact]
    public void NewerFindsASignedNewerReleaseOnly()
    {
        // Only a build above the current one is returned, here 10001 over 10000; an equal build
        // gives null.
        Assert.Equal(10001, UpdateFeed.Newer(Support.Envelope(Key.Private, Release(10001)), 10000, Key.Public)!.Build);
        Assert.Null(UpdateFeed.Newer(Support.Envelope(Key.Private, Release(10000)), 10000, Key.Public));
        // A wrong signer, another platform and a plain http url each throw instead of being passed
        // over.
        Assert.Throws<WorkspaceException>(() => UpdateFeed.Newer(Support.Envelope(Support.NewKey().Private, Release(10001)), 10000, Key.Public));
        Assert.Throws<WorkspaceException>(() => UpdateFeed.Newer(Support.Envelope(Key.Private, Release(10001, platform: "linux-x64")), 10000, Key.Public));
        Assert.Throws<WorkspaceException>(() => UpdateFeed.Newer(Support.Envelope(Key.Private, Release(10001, url: "http://updates.example/a.zip")), 10000, Key.Public));
    }

    static byte[] Zip(params string[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var name in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("new " + name);
        return memory.ToArray();
    }

    /// <summary>
    /// These are the paths a package must contain, under one top folder. Dropping the last one, as
    /// the second Stage call does, makes Stage refuse the archive.
    /// </summary>
    static readonly string[] Package = ["EltatraPuhuiAI/EltatraPuhuiAI.exe", "EltatraPuhuiAI/qemu/qemu-system-x86_64.exe", "EltatraPuhuiAI/qemu/share/edk2-x86_64-code.fd"];

    [Fact]
    public void StageRefusesEscapesAndIncompletePackagesThenApplySwapsAndCleanupRemovesBackups()
    {
        var app = Support.Temp();
        var archive = Path.Combine(app, "u.zip");
        File.WriteAllBytes(archive, Zip([.. Package, "../escape.txt"]));
        // An entry that climbs out with ../ is refused even though the package is otherwise
        // complete.
        Assert.Throws<WorkspaceException>(() => UpdateInstaller.Stage(archive, app, 2));
        File.WriteAllBytes(archive, Zip(Package[..2]));
        Assert.Throws<WorkspaceException>(() => UpdateInstaller.Stage(archive, app, 2));

        // An old exe and a qemu folder are planted so that Apply has something to move aside.
        File.WriteAllText(Path.Combine(app, "EltatraPuhuiAI.exe"), "old");
        Directory.CreateDirectory(Path.Combine(app, "qemu"));
        File.WriteAllBytes(archive, Zip(Package));
        // Apply moves each replaced file or folder to a name ending in .old-update and puts the
        // staged copy in its place.
        UpdateInstaller.Apply(app, UpdateInstaller.Stage(archive, app, 2));
        Assert.Equal("new " + Package[0], File.ReadAllText(Path.Combine(app, "EltatraPuhuiAI.exe")));
        Assert.True(File.Exists(Path.Combine(app, "qemu", "qemu-system-x86_64.exe")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "EltatraPuhuiAI.exe.old-update")));
        Assert.True(Directory.Exists(Path.Combine(app, "qemu.old-update")));

        // Cleanup deletes the .old-update backups and the staging folder.
        UpdateInstaller.Cleanup(app);
        Assert.False(File.Exists(Path.Combine(app, "EltatraPuhuiAI.exe.old-update")));
        Assert.False(Directory.Exists(Path.Combine(app, "qemu.old-update")));
        Assert.False(Directory.Exists(UpdateInstaller.Staging(app)));
    }

    /// <summary>Runs the controller's loop against a feed of the test's until it has an answer.</summary>
    static async Task<(UpdateController, Handler)> RunAsync(string app, byte[] archive, string sha)
    {
        // Requests for a .json path get the signed feed for build 10001, with the given hash and
        // the archive's length; any other request gets the archive bytes.
        var handler = new Handler(r => r.RequestUri!.AbsolutePath.EndsWith(".json")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Support.Envelope(Key.Private, Release(10001, sha, archive.Length))) }
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(archive) });
        var updater = new UpdateController(app, new HttpClient(handler), Key.Public);
        using var stop = new CancellationTokenSource();
        var run = updater.RunAsync(stop.Token);
        // Polls up to 200 times at 50 ms, about ten seconds, and stops early once Ready or Note is
        // set. It then cancels the loop and waits for it to end.
        for (var i = 0; i < 200 && updater.Ready is null && updater.Note is null; i++) await Task.Delay(50);
        stop.Cancel();
        await run;
        return (updater, handler);
    }

    /// <summary>
    /// App folders are made under the real temp path, outside the tests' own temp folder, so the
    /// controller does not treat them as blocked.
    /// </summary>
    static string App() => Directory.CreateDirectory(Path.Combine(Support.Outside, "eltatra-app-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task ANewerReleaseIsDownloadedCheckedAndStaged()
    {
        var app = App();
        var archive = Zip(Package);
        var (updater, _) = await RunAsync(app, archive, Convert.ToHexStringLower(SHA256.HashData(archive)));
        Assert.Equal(10001, updater.Ready?.Build);
        Assert.Null(updater.Note);
        // The staged build goes into a folder named after its build number and keeps the package's
        // top folder.
        Assert.True(File.Exists(Path.Combine(UpdateInstaller.Staging(app), "10001", "EltatraPuhuiAI", "EltatraPuhuiAI.exe")));
    }

    [Fact]
    public async Task AnArchiveWithAnotherHashIsDeletedAndNoted()
    {
        var app = App();
        var (updater, _) = await RunAsync(app, Zip(Package), new string('b', 64));
        Assert.Null(updater.Ready);
        Assert.NotNull(updater.Note);
        // The mismatched download leaves no file anywhere under the staging folder.
        Assert.Empty(Directory.GetFiles(UpdateInstaller.Staging(app), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task ABlockedFolderGetsANoteAndNoDownload()
    {
        // A Support.Temp folder is blocked, so the note matches the blocker text for any such
        // folder and exactly one request is made.
        var (updater, handler) = await RunAsync(Support.Temp(), Zip(Package), new string('b', 64));
        Assert.Equal(UpdateInstaller.Blocker(Support.Temp()), updater.Note);
        Assert.Single(handler.Requests);
    }
}
