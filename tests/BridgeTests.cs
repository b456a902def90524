/*
 * Tests for the workspace controller: importing a gzip template into a new workspace, and the
 * line-delimited JSON bridge between host and guest over a Unix socket pair, for password delivery
 * and node requests. Template builds a template folder, Bridge joins the controller to one end of
 * a socket pair and gives the test the other end, and Next and Until wait for a guest message or a
 * controller state under time limits, so a broken exchange fails instead of hanging.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Eltatra.Core;

namespace Eltatra.Tests;

public class BridgeTests
{
    /// <summary>
    /// Records each reported value so the test can check the final one.
    /// </summary>
    sealed class Progress(List<double> seen) : IProgress<double> { public void Report(double value) => seen.Add(value); }

    /// <summary>
    /// Writes the disk gzipped as disk.raw.gz and a manifest with a lowercase hex SHA-256; a sha
    /// argument overrides the hash, so the manifest disagrees with the archive.
    /// </summary>
    static string Template(byte[] disk, string? sha = null)
    {
        var folder = Support.Temp();
        using (var gzip = new GZipStream(File.Create(Path.Combine(folder, "disk.raw.gz")), CompressionLevel.Fastest)) gzip.Write(disk);
        // The hash covers the compressed file, not the raw disk.
        sha ??= Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, "disk.raw.gz"))));
        File.WriteAllText(Path.Combine(folder, "manifest.json"), $$"""{"archive_sha256":"{{sha}}","version":"t1"}""");
        return folder;
    }

    [Fact]
    public async Task ImportMakesAPasswordWorkspaceAndSwitchesToIt()
    {
        // 3 << 20 gives 3,145,728 random bytes.
        var disk = RandomNumberGenerator.GetBytes(3 << 20);
        var destination = Path.Combine(Support.Temp(), "工作台");
        var vm = new VmController(Support.Temp(), Support.Temp(), "none");
        var seen = new List<double>();
        await vm.ImportTemplateAsync(Template(disk), destination, new Progress(seen));
        Assert.True(vm.Error is null, vm.Error);
        Assert.Equal(disk, File.ReadAllBytes(Path.Combine(destination, "disk.raw")));
        // After the import the controller points at the new folder and is stopped, and the last
        // progress report is exactly 1.0.
        Assert.Equal((destination, "已停止", 1.0), (vm.WorkspaceDirectory, vm.Status, seen[^1]));
        // AppState is kept under the XDG_DATA_HOME set up by Support, and it now names the new
        // workspace.
        Assert.Equal(destination, AppState.Load().Workspace);
        Assert.True(vm.DiskExists && vm.PasswordSupported && vm.NeedsPassword);
    }

    [Fact]
    public async Task AHashMismatchLeavesNoWorkspace()
    {
        var destination = Path.Combine(Support.Temp(), "ws");
        var vm = new VmController(Support.Temp(), Support.Temp(), "none");
        // Sixty-four 'd's form a well-formed hex hash that differs from the archive's real one.
        await vm.ImportTemplateAsync(Template(new byte[1000], new string('d', 64)), destination, null);
        Assert.Equal("导入未完成", vm.Status);
        Assert.Contains("校验", vm.Error);
        // A failed import must not leave the destination folder behind.
        Assert.False(Directory.Exists(destination));
        Assert.False(vm.PasswordSupported || vm.Busy);
    }

    /// <summary>The host's end of a connected socket pair served by the controller, and the guest's reader and writer.</summary>
    static async Task<(StreamReader Guest, StreamWriter Send)> Bridge(VmController vm)
    {
        var path = Path.Combine(Support.Temp(), "b.sock");
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen(1);
        var guest = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await guest.ConnectAsync(new UnixDomainSocketEndPoint(path));
        // The serving task is not awaited. It runs for the rest of the test on the accepted
        // socket, which its NetworkStream owns.
        _ = vm.ServeBridgeAsync(new NetworkStream(await listener.AcceptAsync(), true), CancellationToken.None);
        var stream = new NetworkStream(guest, true);
        return (new StreamReader(stream), new StreamWriter(stream) { AutoFlush = true });
    }

    /// <summary>
    /// Reads one line from the guest end and parses it as a JSON object, failing after ten seconds
    /// rather than blocking.
    /// </summary>
    static async Task<JsonObject> Next(StreamReader guest) =>
        (JsonObject)JsonNode.Parse((await guest.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)))!)!;

    static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times at 25 ms, about five seconds, then asserts once more, so a
        // condition that never becomes true fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    [Fact]
    public async Task AWaitingPasswordIsSentAndForgottenOnceApplied()
    {
        var workspace = Support.Temp();
        // With a manifest in place the controller reports NeedsPassword until SetPassword is
        // called.
        File.WriteAllText(Path.Combine(workspace, "manifest.json"), "{}");
        var vm = new VmController(Support.Temp(), workspace, "none");
        Assert.True(vm.NeedsPassword);
        vm.SetPassword("s3cret");
        // A fresh controller on the same folder no longer needs a password, so SetPassword
        // persists it.
        Assert.False(new VmController(Support.Temp(), workspace, "none").NeedsPassword);

        var (guest, send) = await Bridge(vm);
        // The waiting password is the first message the guest reads once the bridge is served.
        Assert.Equal("s3cret", (string?)(await Next(guest))["password"]);
        await send.WriteLineAsync("""{"type":"password-applied"}""");
        await Until(() => vm.Password?.Applied == true);
        // After the guest's password-applied reply, a new controller reads back no password text,
        // so the stored secret is dropped once applied.
        Assert.Null(new VmController(Support.Temp(), workspace, "none").Password!.Text);

        // A later SetPassword is pushed straight over the open bridge as a password message.
        vm.SetPassword("n3w");
        var sent = await Next(guest);
        Assert.Equal(("password", "n3w"), ((string?)sent["type"], (string?)sent["password"]));
    }

    [Fact]
    public async Task ANodeRequestIsAnsweredWithAValidatedNode()
    {
        var asked = new List<string>();
        var vm = new VmController(Support.Temp(), Support.Temp(), "none")
        {
            NodeProvider = key =>
            {
                asked.Add(key);
                // The first lookup returns a node with a changed name and an address that lacks
                // its prefix length, which must be refused; later lookups return the valid test
                // node.
                return Task.FromResult(asked.Count == 1 ? SettingsTests.Node with { Name = "bad", Address = "10.7.0.2" } : SettingsTests.Node);
            },
        };
        var (guest, send) = await Bridge(vm);
        await send.WriteLineAsync("""{"type":"node","key":"guest-key-1"}""");
        // The refused node sets Error and leaves Network unset.
        await Until(() => vm.Error is not null);
        Assert.Null(vm.Network);
        // A line that is not JSON does not end the bridge, because the next request is still
        // answered.
        await send.WriteLineAsync("not json");
        await send.WriteLineAsync("""{"type":"node","key":"guest-key-2"}""");
        var node = (await Next(guest))["node"]!;
        Assert.Equal((SettingsTests.Node.Name, SettingsTests.Node.PublicKey), ((string?)node["name"], (string?)node["public_key"]));
        // The provider is called once for each node request, with the guest's key, and never for
        // the malformed line.
        Assert.Equal(["guest-key-1", "guest-key-2"], asked);
        // Network shows the node's name and country once the valid node is accepted.
        await Until(() => vm.Network == "已连接节点：东京一号（日本）");
    }
}
