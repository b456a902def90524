/*
 * Keeps one workbench VM and its workspace folder: settings and the pending Linux password are
 * read from JSON files in that folder and saved back whenever they change. StartAsync launches
 * QEMU, optionally starts the shared folder server first, connects the QMP control channel and
 * then starts the guest bridge loop and WatchAsync, which share one cancellation source per
 * session. When QEMU exits for any reason, WatchAsync cancels that session, disposes the QMP
 * channel and clears the fields that ShutdownAsync and ForceStopAsync rely on. ImportTemplateAsync
 * builds a new workspace from a verified template and switches to it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Eltatra.Core;

/// <summary>
/// The Linux password waiting for the guest (Text) or already applied by it (Applied, no text kept).
/// </summary>
public sealed record PasswordState(
    [property: JsonPropertyName("applied")] bool Applied,
    [property: JsonPropertyName("password"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Text = null);

/// <summary>
/// The workbench VM: its workspace folder and settings, the QEMU process with its QMP channel, the
/// shared folder server, template import, and the guest bridge (Linux password, network node).
/// Everything the window binds to; PropertyChanged may fire off the UI thread.
/// </summary>
public sealed class VmController : INotifyPropertyChanged
{
    /// <summary>
    /// disk.raw marks a folder as a workspace (OpenWorkspace checks it), and manifest.json marks
    /// one made from a template.
    /// </summary>
    const string DiskName = "disk.raw", SettingsName = "settings.json", ManifestName = "manifest.json", PasswordName = "linux-password.json";
    readonly string baseDirectory, display;
    readonly StringBuilder log = new();
    /// <summary>
    /// Serialises writes to the bridge stream, so a password pushed from SetPassword and a node
    /// reply from the read loop never interleave within one line.
    /// </summary>
    readonly SemaphoreSlim bridgeWrite = new(1, 1);
    Process? process;
    QmpClient? qmp;
    /// <summary>
    /// Both start completed, so awaiting them before any session has run returns at once.
    /// </summary>
    Task exited = Task.CompletedTask, watcher = Task.CompletedTask;
    /// <summary>
    /// The currently connected bridge stream, set and cleared by ServeBridgeAsync; null means no
    /// guest agent is connected.
    /// </summary>
    Stream? bridge;

    public VmController(string baseDirectory, string? workspace, string display)
    {
        this.baseDirectory = baseDirectory;
        this.display = display;
        // Uses the explicit argument, else the workspace remembered in state.json, else a
        // "workspace" folder under AppState.Root, and makes it absolute.
        WorkspaceDirectory = Path.GetFullPath(workspace ?? AppState.Load().Workspace ?? Path.Combine(AppState.Root, "workspace"));
        Settings = LoadSettings();
        Password = LoadPassword();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public Func<string, Task<NodeConfiguration>>? NodeProvider { get; set; }

    static ulong HostMemory => (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
    /// <summary>The highest values VmSettings.Validate accepts on this host.</summary>
    public static int CpuLimit => Math.Max(1, Environment.ProcessorCount - 1);
    /// <summary>
    /// Half the memory available to the process, in whole GiB, rounded down by integer division:
    /// 17179869184 bytes gives 8589934592, which is 8.
    /// </summary>
    public static int MemoryLimit => (int)(HostMemory / 2 / 1024 / 1024 / 1024);

    string status = "已停止";
    public string Status { get => status; private set => Set(ref status, value); }
    bool active;
    public bool Active { get => active; private set => Set(ref active, value); }
    bool busy;
    public bool Busy { get => busy; private set => Set(ref busy, value); }
    string? error;
    public string? Error { get => error; private set => Set(ref error, value); }
    string? network;
    public string? Network { get => network; private set => Set(ref network, value); }
    string? installer;
    public string? Installer { get => installer; set => Set(ref installer, value); }
    PasswordState? password;
    /// <summary>
    /// NeedsPassword is derived from Password and has no setter, so it is raised here by hand.
    /// </summary>
    public PasswordState? Password { get => password; private set { Set(ref password, value); Raise(nameof(NeedsPassword)); } }
    public string WorkspaceDirectory { get; private set; }
    public VmSettings Settings { get; private set; }
    /// <summary>
    /// Read under the same lock that Record appends under, so a reader on another thread never sees
    /// a half-written entry.
    /// </summary>
    public string Log { get { lock (log) return log.ToString(); } }
    public bool DiskExists => File.Exists(InWorkspace(DiskName));
    /// <summary>Only a workspace made from a template (it holds manifest.json) runs the guest agent.</summary>
    public bool PasswordSupported => File.Exists(InWorkspace(ManifestName));
    public bool NeedsPassword => PasswordSupported && Password == null;

    string InWorkspace(string name) => Path.Combine(WorkspaceDirectory, name);

    public void Record(string line)
    {
        // Timestamps use local time, hours to seconds.
        lock (log) log.Append($"[{DateTime.Now:HH:mm:ss}] {line}\n");
        Raise(nameof(Log));
    }

    public void Report(Exception e)
    {
        // A WorkspaceException carries a message meant for the user and is shown as is; any other
        // exception gets a generic failure prefix.
        Error = e is WorkspaceException ? e.Message : "操作失败：" + e.Message;
        Record(Error);
    }

    public void NotifySettingsChanged()
    {
        // A failed save is reported, but Settings is still raised so the window shows the value
        // held in memory.
        try { Save(SettingsName, Settings); }
        catch (Exception e) { Report(e); }
        Raise(nameof(Settings));
    }

    public void OpenWorkspace(string folder)
    {
        // The current workspace stays open when the chosen folder has no disk.raw.
        if (!File.Exists(Path.Combine(folder, DiskName)))
        {
            Report(new WorkspaceException("所选文件夹里没有 disk.raw，不是工作空间。"));
            return;
        }
        Error = null;
        SwitchTo(folder);
    }

    public void ChooseInstaller(string path) => Installer = path;

    public void ChooseSharedFolder(string folder)
    {
        // The server's own constructor refuses a whole drive, so the same rule holds here.
        try { Settings.SharedFolder = new SharedFolderServer(folder, false).Root; }
        catch (WorkspaceException e) { Report(e); return; }
        NotifySettingsChanged();
    }

    /// <summary>
    /// Each of these setters saves at once through NotifySettingsChanged.
    /// </summary>
    public void StopSharing() { Settings.SharedFolder = null; NotifySettingsChanged(); }
    public void SetSharedReadOnly(bool readOnly) { Settings.SharedReadOnly = readOnly; NotifySettingsChanged(); }
    public void SetMicrophone(bool on) { Settings.Microphone = on; NotifySettingsChanged(); }

    /// <summary>Switches to the folder, loads its settings and password, and remembers it.</summary>
    void SwitchTo(string folder)
    {
        WorkspaceDirectory = Path.GetFullPath(folder);
        Settings = LoadSettings();
        Password = LoadPassword();
        // state.json is read fresh so that its other fields keep their stored values when only the
        // workspace is changed.
        var state = AppState.Load();
        state.Workspace = WorkspaceDirectory;
        state.Save();
        Record("已打开工作空间：" + WorkspaceDirectory);
        // All of these depend on the workspace path, so each one is raised after the switch.
        foreach (var name in new[] { nameof(WorkspaceDirectory), nameof(Settings), nameof(DiskExists), nameof(PasswordSupported), nameof(NeedsPassword) })
            Raise(name);
    }

    VmSettings LoadSettings()
    {
        // A missing, unreadable or null file falls back to settings recommended for this host;
        // they are not written until something changes them.
        try { return JsonSerializer.Deserialize<VmSettings>(File.ReadAllText(InWorkspace(SettingsName))) ?? throw new JsonException(); }
        catch (Exception) { return VmSettings.Recommended(Environment.ProcessorCount, HostMemory); }
    }

    PasswordState? LoadPassword()
    {
        // Null when the file is missing or unreadable, which NeedsPassword treats as no password
        // set.
        try { return JsonSerializer.Deserialize<PasswordState>(File.ReadAllText(InWorkspace(PasswordName))); }
        catch (Exception) { return null; }
    }

    void Save<T>(string name, T value)
    {
        // The default workspace folder may not exist yet, so it is created before the first save.
        Directory.CreateDirectory(WorkspaceDirectory);
        MachineIdentity.AtomicWrite(InWorkspace(name), JsonSerializer.Serialize(value), overwrite: true);
    }

    public async Task StartAsync()
    {
        Busy = true;
        Error = null;
        Status = "正在启动…";
        string? runtime = null;
        Process? started = null;
        // One source per session: cancelling it stops the share server, the bridge loop and the
        // QMP connect attempt together.
        var session = new CancellationTokenSource();
        Task share = Task.CompletedTask;
        try
        {
            // Settings are checked against the host before anything is created or launched.
            Settings.Validate(Environment.ProcessorCount, HostMemory);
            var qemu = QemuInstallation.Locate(baseDirectory);
            if (!DiskExists)
            {
                if (Installer is null) throw new WorkspaceException("还没有系统盘：请先导入预装模板，或选择 Linux 安装 ISO。");
                // DiskGiB is widened to long before the shift to keep it from overflowing: 64 <<
                // 30 gives 68719476736 bytes.
                CreateSparseDisk(InWorkspace(DiskName), (long)Settings.DiskGiB << 30);
                Record($"已创建 {Settings.DiskGiB} GB 的系统盘。");
                Raise(nameof(DiskExists));
            }
            var identity = MachineIdentity.LoadOrCreate(WorkspaceDirectory);
            QemuCommand.PrepareFirmware(qemu, WorkspaceDirectory);
            // The runtime directory holds the session's sockets and is deleted on a failed start
            // or after QEMU exits.
            runtime = QemuCommand.CreateRuntimeDirectory();
            // A shared folder that no longer exists is dropped for this run, and the VM starts
            // without a share.
            var folder = Settings.SharedFolder is { } f && Directory.Exists(f) ? f : null;
            var launch = QemuCommand.Build(qemu, WorkspaceDirectory, Settings, identity, runtime, Installer, display, folder is not null, QemuCommand.DefaultAudioDriver);
            // QEMU is the client of the share socket, so the server must be listening first;
            // ServeAsync binds and listens before its first await.
            if (folder is not null)
            {
                share = new SharedFolderServer(folder, Settings.SharedReadOnly == true, Record).ServeAsync(launch.ShareSocket!, session.Token);
                // A bind failure leaves the task already faulted; awaiting it sends the exception
                // to the catch below before QEMU starts.
                if (share.IsFaulted) await share;
            }
            var info = new ProcessStartInfo(qemu.Executable) { WorkingDirectory = WorkspaceDirectory, UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
            foreach (var argument in launch.Arguments) info.ArgumentList.Add(argument);
            var stderr = new StringBuilder();
            started = new Process { StartInfo = info };
            // The output events arrive on another thread, so appends and Text both take the lock
            // on the builder.
            started.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (stderr) stderr.AppendLine(e.Data); };
            started.Start();
            started.BeginErrorReadLine();
            var exit = started.WaitForExitAsync();
            // A QEMU that rejects its arguments exits at once; that is reported with its own words
            // instead of waiting for the control channel to time out.
            using var giveUp = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
            // A linked source lets this one connect attempt be cancelled without cancelling the
            // whole session.
            var connect = QmpClient.ConnectAsync(launch.QmpSocket, TimeSpan.FromSeconds(30), giveUp.Token);
            if (await Task.WhenAny(connect, exit) == exit)
            {
                giveUp.Cancel();
                // The connect may still finish after cancellation; its client is disposed, and any
                // error from it is swallowed.
                try { await (await connect).DisposeAsync(); } catch { }
                throw new WorkspaceException("虚拟机启动失败：" + Text(stderr));
            }
            (process, qmp, exited) = (started, await connect, exit);
            Active = true;
            Busy = false;
            Status = "运行中";
            Record("工作台已启动。");
            // The bridge loop starts only once QMP is connected; WatchAsync then owns all cleanup
            // for the session.
            var bridgeLoop = BridgeAsync(launch.BridgeSocket, session.Token);
            watcher = WatchAsync(started, exit, stderr, session, share, bridgeLoop, runtime);
        }
        catch (Exception e)
        {
            // Kills the whole process tree so a failed start leaves no QEMU running.
            if (started is not null) { try { started.Kill(true); } catch { } started.Dispose(); }
            // Cancelling first stops the share server, which is then awaited before its socket
            // directory is deleted.
            session.Cancel();
            try { await share; } catch { }
            if (runtime is not null) try { Directory.Delete(runtime, true); } catch { }
            Active = false;
            Busy = false;
            Status = "已停止";
            Report(e);
        }
    }

    /// <summary>Runs when QEMU exits, whoever ended it: everything the session started is stopped.</summary>
    async Task WatchAsync(Process p, Task exit, StringBuilder stderr, CancellationTokenSource session, Task share, Task bridgeLoop, string runtime)
    {
        // Cancelling the session before awaiting the loops ends the bridge loop and the share
        // server, so WhenAll below can complete.
        await exit;
        session.Cancel();
        if (qmp is { } q) await q.DisposeAsync();
        // Cleared so that ShutdownAsync and ForceStopAsync see no channel once QEMU is gone.
        qmp = null;
        try { await Task.WhenAll(share, bridgeLoop); } catch { }
        try { Directory.Delete(runtime, true); } catch { }
        // The exit code has to be read before the Process is disposed.
        var code = p.ExitCode;
        p.Dispose();
        process = null;
        Network = null;
        Active = false;
        Status = "已停止";
        Record(code == 0 ? "工作台已停止。" : $"虚拟机进程已退出（代码 {code}）：{Text(stderr)}");
    }

    static string Text(StringBuilder stderr) { lock (stderr) return stderr.ToString().Trim(); }

    public async Task ShutdownAsync()
    {
        // Does nothing unless a session is connected.
        if (qmp is not { } q) return;
        try
        {
            // Only asks the guest to power down; the stopped state is set by WatchAsync when QEMU
            // actually exits.
            await q.ExecuteAsync("system_powerdown");
            Status = "正在关机…";
            Record("已请求 Linux 关机。");
        }
        catch (Exception e) { Report(e); }
    }

    public async Task ForceStopAsync()
    {
        if (process is not { } p) return;
        try { if (qmp is { } q) await q.ExecuteAsync("quit"); }
        catch (Exception) { } // QEMU may close the channel before it answers
        // QEMU gets ten seconds to leave on its own after "quit" before its process tree is
        // killed.
        if (await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(10))) != exited)
            try { p.Kill(true); } catch { }
        // Returns only after WatchAsync has finished its cleanup.
        await watcher;
    }

    /// <summary>
    /// A disk created for an ISO install takes no space until Linux writes to it; NTFS needs to be
    /// told, other file systems leave a file extended by SetLength sparse.
    /// </summary>
    static void CreateSparseDisk(string path, long size)
    {
        // CreateNew throws if the file already exists, so an existing disk is never overwritten.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite);
        // The sparse flag is set before SetLength, so the extension allocates no clusters.
        if (OperatingSystem.IsWindows()) DeviceIoControl(file.SafeFileHandle, 0x900C4 /* FSCTL_SET_SPARSE */, 0, 0, 0, 0, out _, 0);
        file.SetLength(size);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle handle, uint code, nint inBuffer, int inSize, nint outBuffer, int outSize, out int returned, nint overlapped);

    /// <summary>
    /// templateFolder holds manifest.json and disk.raw.gz; destination is a new folder that becomes
    /// the workspace. The archive is checked against the manifest before anything is unpacked.
    /// </summary>
    public async Task ImportTemplateAsync(string templateFolder, string destination, IProgress<double>? progress)
    {
        Busy = true;
        Error = null;
        Status = "正在导入…";
        // Records whether this import made the folder, so the catch deletes only a folder it
        // created.
        var created = !Directory.Exists(destination);
        try
        {
            var manifest = Path.Combine(templateFolder, ManifestName);
            var archive = Path.Combine(templateFolder, "disk.raw.gz");
            // A manifest that deserialises to null leaves fields null, and the hash comparison
            // below then fails.
            var fields = JsonSerializer.Deserialize<TemplateManifest>(await File.ReadAllTextAsync(manifest));
            if (!File.Exists(archive)) throw new WorkspaceException("模板文件夹里缺少 disk.raw.gz。");
            Record("正在校验模板…");
            // The whole archive is hashed on a worker thread before the destination is touched.
            if (await Task.Run(() => UpdateFeed.Sha256Hex(archive)) != fields?.ArchiveSha256)
                throw new WorkspaceException("模板文件校验失败（与 manifest.json 不符），请重新下载。");
            Directory.CreateDirectory(destination);
            var disk = Path.Combine(destination, DiskName);
            await Task.Run(async () =>
            {
                await using var input = File.OpenRead(archive);
                await using var gzip = new GZipStream(input, CompressionMode.Decompress);
                // CreateNew makes the import fail rather than overwrite a disk.raw already in the
                // destination.
                await using var output = new FileStream(disk, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
                var buffer = new byte[1 << 20];
                var shown = -1;
                for (int read; (read = await gzip.ReadAsync(buffer)) > 0;)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    // Progress follows how far the compressed file has been read; Max guards an
                    // empty file. At 512 MiB of a 2 GiB archive it gives 25, reported as 0.25, and
                    // only when the percentage changes.
                    var percent = (int)(input.Position * 100 / Math.Max(1, input.Length));
                    if (percent != shown) progress?.Report((shown = percent) / 100.0);
                }
            });
            File.Copy(manifest, Path.Combine(destination, ManifestName));
            // Current settings are copied with the disk size rounded up to whole GiB: 10.2 GiB of
            // unpacked data gives 11.
            var settings = Settings with { DiskGiB = (int)Math.Ceiling(new FileInfo(disk).Length / (double)(1L << 30)) };
            MachineIdentity.AtomicWrite(Path.Combine(destination, SettingsName), JsonSerializer.Serialize(settings));
            progress?.Report(1);
            // SwitchTo loads the settings just written, and the copied manifest makes
            // PasswordSupported true.
            SwitchTo(destination);
            Busy = false;
            Status = "已停止";
        }
        catch (Exception e)
        {
            // A half-made workspace would look importable later; it is removed whole.
            try { if (created && Directory.Exists(destination)) Directory.Delete(destination, true); } catch { }
            Busy = false;
            Status = "导入未完成";
            Report(e);
        }
    }

    /// <summary>Kept in the workspace until the guest has applied it; sent at once when the bridge is up.</summary>
    public void SetPassword(string text)
    {
        // Saved to the file before being set in memory, so the pending password survives a restart
        // of the app.
        Save(PasswordName, new PasswordState(false, text));
        Password = new PasswordState(false, text);
        Record("已保存 Linux 系统密码，等待 Linux 应用。");
        // Not awaited; SendPasswordAsync reports its own errors.
        if (bridge is { } stream) _ = SendPasswordAsync(stream);
    }

    async Task SendPasswordAsync(Stream stream)
    {
        // Only a pending password that still has its text is sent; an applied or missing one sends
        // nothing.
        try { if (Password is { Applied: false, Text: { } text }) await SendAsync(stream, new JsonObject { ["type"] = "password", ["password"] = text }); }
        catch (Exception e) { Report(e); }
    }

    async Task SendAsync(Stream stream, JsonObject message)
    {
        // One JSON object per line, UTF-8, each line ending in a newline.
        var line = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        await bridgeWrite.WaitAsync();
        try { await stream.WriteAsync(line); await stream.FlushAsync(); }
        finally { bridgeWrite.Release(); }
    }

    /// <summary>QEMU listens on the bridge socket; the guest agent is at the other end of the port.</summary>
    async Task BridgeAsync(string path, CancellationToken ct)
    {
        try
        {
            // Reconnects until the session is cancelled: each connection is served until it ends
            // or fails, then one second passes before the next attempt.
            while (!ct.IsCancellationRequested)
            {
                using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), ct);
                    await using var stream = new NetworkStream(socket);
                    await ServeBridgeAsync(stream, ct);
                }
                catch (Exception e) when (e is SocketException or IOException) { }
                // Cancellation thrown here or by ConnectAsync leaves the loop through the outer
                // catch.
                await Task.Delay(1000, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>One JSON object per line each way; lines of other types are ignored.</summary>
    internal async Task ServeBridgeAsync(Stream stream, CancellationToken ct)
    {
        // Published so SetPassword can push to a connected agent; cleared on disconnect.
        bridge = stream;
        try
        {
            // A password set while no agent was connected is sent as soon as one connects.
            await SendPasswordAsync(stream);
            using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                JsonObject? message;
                try { message = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException) { continue; }
                // A line that is not a JSON object, or has no string "type", gets a null type and
                // is ignored.
                var type = message?["type"] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;
                if (type == "password-applied")
                {
                    // The text is forgotten once Linux has it.
                    Save(PasswordName, new PasswordState(true));
                    Password = new PasswordState(true);
                    Record("Linux 已应用新的系统密码。");
                }
                else if (type == "node") await SendNodeAsync(stream, message!["key"]?.ToString() ?? "");
            }
        }
        finally { bridge = null; }
    }

    async Task SendNodeAsync(Stream stream, string key)
    {
        try
        {
            // Without a NodeProvider the request ends in a reported error, and the guest gets no
            // reply.
            var node = await (NodeProvider ?? throw new WorkspaceException("未登录授权，无法分配网络节点。"))(key);
            // The node is checked again before it is forwarded to the guest.
            node.Validate();
            await SendAsync(stream, new JsonObject { ["type"] = "node", ["node"] = JsonSerializer.SerializeToNode(node) });
            Network = $"已连接节点：{node.Name}（{node.Region}）";
            Record(Network);
        }
        catch (Exception e) { Report(e); }
    }

    void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Equal values raise nothing; records compare by value, so assigning an equal
        // PasswordState is silent here.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
    }

    void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
