/*
 * Exercises the VM controller, QEMU command building, machine identity, a QMP client and the 9P
 * shared-folder server. The start and stop tests run real QEMU through the links that QemuBase
 * makes, with Vm fixing a small TCG machine. Other tests check saved settings and the chosen
 * workspace by building fresh controllers. The QMP test stands up a scripted Unix-socket server.
 * The 9P tests talk to SharedFolderServer through the minimal P9 client, which must Mount
 * (version, then attach) before any walk or file call.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Eltatra.Core;

namespace Eltatra.Tests;

/// <summary>The QEMU tests share this class, so they run one at a time.</summary>
public class VmTests
{
    /// <summary>A program folder whose qemu folder links to Debian's QEMU and OVMF, as Locate expects.</summary>
    internal static string QemuBase()
    {
        // Each call makes a fresh temporary folder, so no two controllers share a qemu tree; the
        // link targets must exist on the host for QEMU to start.
        var app = Support.Temp();
        foreach (var (link, target) in new[] { ("bin/qemu-system-x86_64", "/usr/bin/qemu-system-x86_64"),
            ("share/edk2-x86_64-code.fd", "/usr/share/OVMF/OVMF_CODE_4M.fd"), ("share/edk2-i386-vars.fd", "/usr/share/OVMF/OVMF_VARS_4M.fd") })
        {
            var path = Path.Combine(app, "qemu", link);
            // CreateSymbolicLink needs the parent folder to exist, so bin and share are created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.CreateSymbolicLink(path, target);
        }
        return app;
    }

    static VmController Vm(string workspace, string accelerator = "tcg")
    {
        var vm = new VmController(QemuBase(), workspace, "none");
        (vm.Settings.Accelerator, vm.Settings.Cpus, vm.Settings.MemoryGiB, vm.Settings.DiskGiB) = (accelerator, 1, 2, 20);
        // The settings are written directly, so the change notice is sent before StartAsync; the
        // machine has 1 CPU, 2 GiB memory and a 20 GiB disk.
        vm.NotifySettingsChanged();
        return vm;
    }

    /// <summary>
    /// Runtime folders match eltatra- plus eight characters in the system temp folder; comparing
    /// snapshots taken before and after start isolates the one this VM made.
    /// </summary>
    static string[] RuntimeFolders() => Directory.GetDirectories(Path.GetTempPath(), "eltatra-????????");

    [Fact]
    public async Task AnIsoInstallStartsRunsAndStops()
    {
        var workspace = Support.Temp();
        var vm = Vm(workspace);
        var iso = Path.Combine(workspace, "install.iso");
        // The installer file is 1 << 16 = 65536 zero bytes.
        File.WriteAllBytes(iso, new byte[1 << 16]);
        vm.ChooseInstaller(iso);
        vm.ChooseSharedFolder(Support.Temp());
        vm.SetMicrophone(true);
        var readyWhenRunning = false;
        // The handler samples Active and Busy at the moment Status turns to the running text. This
        // proves the controller is already active and no longer busy when it reports running, not
        // only after StartAsync returns.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Status) && vm.Status == "运行中") readyWhenRunning = vm.Active && !vm.Busy; };
        var before = RuntimeFolders();

        await vm.StartAsync();
        Assert.True(vm.Error is null, vm.Error);
        Assert.Equal("运行中", vm.Status);
        Assert.True(readyWhenRunning);
        // 20L << 30 is 20 GiB in bytes, matching DiskGiB from Vm; the long literal keeps the shift
        // from overflowing int.
        Assert.Equal(20L << 30, new FileInfo(Path.Combine(workspace, "disk.raw")).Length);
        // Assert.Single fails if the start made no runtime folder or more than one.
        var runtime = Assert.Single(RuntimeFolders().Except(before));

        // Shutdown only asks, so the status stays on the shutting-down text; ForceStopAsync ends
        // the VM, after which the runtime folder must be gone.
        await vm.ShutdownAsync();
        Assert.Equal("正在关机…", vm.Status);
        await vm.ForceStopAsync();
        Assert.Equal("已停止", vm.Status);
        Assert.False(vm.Active);
        Assert.False(Directory.Exists(runtime));
    }

    [Fact]
    public async Task AQemuThatExitsDuringStartIsReportedAtOnceWithItsMessage()
    {
        var workspace = Support.Temp();
        // A 1 MiB disk.raw gets start past the missing-disk-or-ISO check, so QEMU itself is
        // launched.
        File.WriteAllBytes(Path.Combine(workspace, "disk.raw"), new byte[1 << 20]);
        // With whpx as the accelerator, QEMU on this host is expected to exit with an error naming
        // it.
        var vm = Vm(workspace, accelerator: "whpx");
        var clock = Stopwatch.StartNew();
        await vm.StartAsync();
        // The 20-second bound makes a start that waits instead of noticing the early exit fail the
        // test.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
        Assert.Contains("whpx", vm.Error);
        Assert.False(vm.Active || vm.Busy);
        Assert.Equal("已停止", vm.Status);
    }

    [Fact]
    public async Task StartWithoutDiskOrIsoIsReported()
    {
        // A fresh workspace has neither disk.raw nor an installer, so start must refuse with an
        // error mentioning ISO and leave no disk behind.
        var vm = Vm(Support.Temp());
        await vm.StartAsync();
        Assert.Contains("ISO", vm.Error);
        Assert.False(vm.Active || vm.Busy || vm.DiskExists);
    }

    [Fact]
    public void SettingsSurviveANewControllerAndStayWithinTheHostLimits()
    {
        var workspace = Support.Temp();
        var shared = Support.Temp();
        var vm = Vm(workspace);
        vm.ChooseSharedFolder(shared);
        vm.SetSharedReadOnly(true);
        vm.SetMicrophone(true);
        // This controller has only the workspace argument in common with the first, yet it must
        // read back every setting the first one stored.
        var again = new VmController(Support.Temp(), workspace, "none").Settings;
        Assert.Equal((1, 2, "tcg", shared, true, true), (again.Cpus, again.MemoryGiB, again.Accelerator, again.SharedFolder, again.SharedReadOnly, again.Microphone));
        // StopSharing must be saved too: a later controller sees no shared folder.
        vm.StopSharing();
        Assert.Null(new VmController(Support.Temp(), workspace, "none").Settings.SharedFolder);

        // The GC's total available memory serves as the host memory figure for Validate.
        var memory = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        (again with { Cpus = VmController.CpuLimit, MemoryGiB = VmController.MemoryLimit }).Validate(Environment.ProcessorCount, memory);
        // The limits themselves pass on this host, while one GiB above MemoryLimit throws.
        Assert.Throws<WorkspaceException>(() => (again with { MemoryGiB = VmController.MemoryLimit + 1 }).Validate(Environment.ProcessorCount, memory));
    }

    [Fact]
    public void OpenWorkspaceNeedsADiskAndIsRemembered()
    {
        // Opening a folder without disk.raw must leave the controller in its first workspace and
        // report the missing disk in both Error and Log.
        var vm = new VmController(Support.Temp(), Support.Temp(), "none");
        var before = vm.WorkspaceDirectory;
        var other = Support.Temp();
        vm.OpenWorkspace(other);
        Assert.Equal(before, vm.WorkspaceDirectory);
        Assert.Contains("disk.raw", vm.Error);
        Assert.Contains("disk.raw", vm.Log);

        // An empty disk.raw is enough for the folder to be accepted.
        File.WriteAllBytes(Path.Combine(other, "disk.raw"), []);
        vm.OpenWorkspace(other);
        Assert.Equal(other, vm.WorkspaceDirectory);
        Assert.Equal(other, AppState.Load().Workspace);
        // With a null workspace, the new controller falls back to the one remembered in AppState.
        Assert.Equal(other, new VmController(Support.Temp(), null, "none").WorkspaceDirectory);
    }

    /// <summary>
    /// A QMP server that answers "slow" only when a later command is in, just before that command's
    /// reply, so it arrives after the client has given up on it; replies echo name and id.
    /// </summary>
    [Fact]
    public async Task ALateQmpReplyIsNotTakenForTheNextCommand()
    {
        var path = Path.Combine(Support.Temp(), "qmp.sock");
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen(1);
        _ = Task.Run(async () =>
        {
            // Only one connection is accepted; the stream owns the socket and closes it when the
            // task ends.
            using var peer = new NetworkStream(await listener.AcceptAsync(), ownsSocket: true);
            var reader = new StreamReader(peer);
            // Each reply returns the command's name as its result and copies its id, so the
            // asserts below can tell which command a reply answers.
            async Task Reply(JsonNode command) => await peer.WriteAsync(Encoding.UTF8.GetBytes(
                new JsonObject { ["return"] = command["execute"]!.GetValue<string>(), ["id"] = command["id"]?.DeepClone() }.ToJsonString() + "\n"));
            // The greeting goes out first, as a QMP server sends one before taking commands.
            await peer.WriteAsync("{\"QMP\":{}}\n"u8.ToArray());
            JsonNode? held = null;
            while (await reader.ReadLineAsync() is { } line)
            {
                var command = JsonNode.Parse(line)!;
                // The slow command gets no reply of its own; it is answered only just ahead of the
                // next command's reply, long after the client cancelled it.
                if (command["execute"]!.GetValue<string>() == "slow") { held = command; continue; }
                if (held is not null) await Reply(held);
                await Reply(command);
            }
        });
        await using var qmp = await QmpClient.ConnectAsync(path, TimeSpan.FromSeconds(5));
        // The token cancels after 300 ms; ThrowsAnyAsync also accepts TaskCanceledException, which
        // derives from OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => qmp.ExecuteAsync("slow", ct: new CancellationTokenSource(300).Token));
        // The held slow reply reaches the client first here. The client must return query-status
        // instead, and the stop call then shows the stream is still aligned.
        Assert.Equal("query-status", (await qmp.ExecuteAsync("query-status"))!.GetValue<string>());
        Assert.Equal("stop", (await qmp.ExecuteAsync("stop"))!.GetValue<string>());
    }

    /// <summary>
    /// The comma in the firmware path checks that Build escapes commas inside option values.
    /// </summary>
    static readonly QemuInstallation Qemu = new("/q/qemu", "/fw,1/code.fd", "/fw/vars.fd");
    static readonly MachineIdentity Identity = new(Guid.NewGuid(), "52:54:00:0a:0b:0c");

    [Fact]
    public void BuildEscapesCommasAndNamesShareAudioAndMicrophone()
    {
        var settings = new VmSettings { Microphone = true };
        var args = string.Join(" ", QemuCommand.Build(Qemu, "/ws", settings, Identity, "/tmp/r", "/iso/a,b.iso", "none", share: true, audioDriver: "none").Arguments);
        // QEMU reads a doubled comma as a literal one, so /fw,1 must appear as /fw,,1.
        Assert.Contains("file=/fw,,1/code.fd", args);
        Assert.Contains("file=/iso/a,,b.iso", args);
        // With share on, the socket chardev sits in the runtime folder and reconnects every 1000
        // ms.
        Assert.Contains("path=/tmp/r/share.sock,reconnect-ms=1000", args);
        Assert.Contains("name=" + SharedFolderServer.PortName, args);
        Assert.Contains("-audiodev none,id=snd0", args);
        Assert.Contains("hda-duplex,audiodev=snd0", args);
        // Default settings and no share add neither the shared-folder socket nor an audio device.
        var plain = string.Join(" ", QemuCommand.Build(Qemu, "/ws", new VmSettings(), Identity, "/tmp/r", null, "none").Arguments);
        Assert.DoesNotContain("share.sock", plain);
        Assert.DoesNotContain("-audiodev", plain);

        // A non-ASCII ISO path is refused, and so is a 95-character runtime folder ("/tmp/" plus
        // 90).
        Assert.Throws<WorkspaceException>(() => QemuCommand.Build(Qemu, "/ws", settings, Identity, "/tmp/r", "/iso/中文.iso", "none"));
        Assert.Throws<WorkspaceException>(() => QemuCommand.Build(Qemu, "/ws", settings, Identity, "/tmp/" + new string('r', 90), null, "none"));
    }

    [Fact]
    public void MachineIdentityIsKeptAndACorruptOneStopsTheStart()
    {
        var folder = Support.Temp();
        // Two loads of one folder give equal identities, so the first load's values are saved and
        // reused.
        Assert.Equal(MachineIdentity.LoadOrCreate(folder), MachineIdentity.LoadOrCreate(folder));
        // Text that is not a GUID in machine-uuid makes the next load throw.
        File.WriteAllText(Path.Combine(folder, "machine-uuid"), "not a uuid");
        Assert.Throws<WorkspaceException>(() => MachineIdentity.LoadOrCreate(folder));
    }

    /// <summary>Just enough 9P2000.L to drive the server: one request, one reply.</summary>
    sealed class P9(Stream stream)
    {
        /// <summary>
        /// The tag is incremented before each request, so the first one uses tag 1; replies are not
        /// checked against it.
        /// </summary>
        ushort tag;
        public async Task<(byte Type, BinaryReader Body)> Call(byte type, Action<BinaryWriter> body)
        {
            var message = new MemoryStream();
            var w = new BinaryWriter(message);
            // A 9P message is size[4] type[1] tag[2] body, little-endian as BinaryWriter writes.
            // The size starts as 0 and is patched at offset 0 once the body length is known.
            w.Write(0u); w.Write(type); w.Write(++tag);
            body(w);
            w.Seek(0, SeekOrigin.Begin); w.Write((uint)message.Length);
            await stream.WriteAsync(message.ToArray());
            var size = new byte[4];
            await stream.ReadExactlyAsync(size);
            // The size field counts its own 4 bytes, so they are taken off before reading the
            // rest.
            var reply = new byte[BitConverter.ToUInt32(size) - 4];
            await stream.ReadExactlyAsync(reply);
            var r = new BinaryReader(new MemoryStream(reply));
            // The type is returned and the tag skipped, leaving the reader at the start of the
            // reply body.
            var got = r.ReadByte(); r.ReadUInt16();
            return (got, r);
        }
        /// <summary>
        /// 9P strings are a 2-byte length followed by UTF-8 bytes.
        /// </summary>
        public static void Str(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }
        /// <summary>
        /// Type 7 is Rlerror in 9P2000.L, and its body is the errno.
        /// </summary>
        public async Task<uint> Error(byte type, Action<BinaryWriter> body) { var (t, r) = await Call(type, body); Assert.Equal(7, t); return r.ReadUInt32(); }
        /// <summary>
        /// A successful reply's type is the request's type plus one.
        /// </summary>
        public async Task Ok(byte type, Action<BinaryWriter> body) => Assert.Equal(type + 1, (await Call(type, body)).Type);
        public async Task Mount()
        {
            // Tversion (100) offers msize 65536, then Tattach (104) binds fid 0 to the root with
            // no auth fid (all ones), user u, an empty aname and uid 1000.
            await Ok(100, w => { w.Write(65536u); Str(w, "9P2000.L"); });
            await Ok(104, w => { w.Write(0u); w.Write(uint.MaxValue); Str(w, "u"); Str(w, ""); w.Write(1000u); });
        }
        /// <summary>
        /// Twalk (110) with zero names makes fid a new reference to the root, fid 0.
        /// </summary>
        public Task Clone(uint fid) => Ok(110, w => { w.Write(0u); w.Write(fid); w.Write((ushort)0); });
        /// <summary>
        /// Tlcreate body: the fid, the name, flags 2 (O_RDWR), mode 420 (octal 644) and gid 0.
        /// </summary>
        public static Action<BinaryWriter> Create(uint fid, string name) => w => { w.Write(fid); Str(w, name); w.Write(2u); w.Write(420u); w.Write(0u); };
    }

    static async Task<P9> Serve(string root, bool readOnly)
    {
        var socket = Path.Combine(Support.Temp(), "s.sock");
        // ServeAsync is left running unawaited, with a token that never cancels.
        _ = new SharedFolderServer(root, readOnly).ServeAsync(socket, CancellationToken.None);
        var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await client.ConnectAsync(new UnixDomainSocketEndPoint(socket));
        var p9 = new P9(new NetworkStream(client, ownsSocket: true));
        await p9.Mount();
        return p9;
    }

    [Fact]
    public async Task SharedFolderServesFilesOver9P()
    {
        var root = Support.Temp();
        var p9 = await Serve(root, readOnly: false);
        await p9.Clone(1);
        // Tlcreate turns fid 1 into the newly created, open file.
        await p9.Ok(14, P9.Create(1, "note.txt"));
        // Twrite (118) takes fid 1, offset 0, count 5 and then the data.
        await p9.Ok(118, w => { w.Write(1u); w.Write(0UL); w.Write(5u); w.Write("hello"u8); });
        // Tread (116) asks for up to 100 bytes at offset 0; the reply body is a count followed by
        // the data.
        var (_, read) = await p9.Call(116, w => { w.Write(1u); w.Write(0UL); w.Write(100u); });
        Assert.Equal("hello", Encoding.UTF8.GetString(read.ReadBytes((int)read.ReadUInt32())));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "note.txt")));

        await p9.Clone(2);
        // Tlopen (12) with flags 0 opens fid 2, the root, read-only so that Treaddir (40) can list
        // it.
        await p9.Ok(12, w => { w.Write(2u); w.Write(0u); });
        var (_, dir) = await p9.Call(40, w => { w.Write(2u); w.Write(0UL); w.Write(4096u); });
        // Directory entries are binary, so finding the name in the decoded bytes is enough here.
        Assert.Contains("note.txt", Encoding.UTF8.GetString(dir.ReadBytes((int)dir.ReadUInt32())));

        await p9.Clone(3);
        // Creating .. is refused with 22, EINVAL.
        Assert.Equal(22u, await p9.Error(14, P9.Create(3, "..")));
    }

    [Fact]
    public async Task RenamingADirectoryLeavesFidsUnderASiblingNamedInOtherCase()
    {
        var root = Support.Temp();
        Directory.CreateDirectory(Path.Combine(root, "Dir"));
        Directory.CreateDirectory(Path.Combine(root, "dir"));
        File.WriteAllText(Path.Combine(root, "dir", "a.txt"), "kept");
        var p9 = await Serve(root, readOnly: false);
        // A two-name walk binds fid 1 to dir/a.txt inside the lower-case folder.
        await p9.Ok(110, w => { w.Write(0u); w.Write(1u); w.Write((ushort)2); P9.Str(w, "dir"); P9.Str(w, "a.txt"); });
        // Trenameat (74) renames Dir under the root to New, leaving its differently cased sibling
        // dir in place.
        await p9.Ok(74, w => { w.Write(0u); P9.Str(w, "Dir"); w.Write(0u); P9.Str(w, "New"); });
        // Opening fid 1 must still succeed, so the rename of Dir must not have moved or rewritten
        // its path.
        await p9.Ok(12, w => { w.Write(1u); w.Write(0u); });
    }

    [Fact]
    public async Task AReadOnlyShareAnswersEROFS()
    {
        var p9 = await Serve(Support.Temp(), readOnly: true);
        await p9.Clone(1);
        // Creating a file in a read-only share is refused with 30, EROFS.
        Assert.Equal(30u, await p9.Error(14, P9.Create(1, "note.txt")));
    }
}
