/*
 * Finds a QEMU emulator and its UEFI firmware, keeps a per-machine UUID and MAC in files, and
 * turns these plus the VM settings into a QEMU argument list. Locate resolves the emulator and
 * firmware, LoadOrCreate supplies the identity, and PrepareFirmware gives the workspace its own
 * writable EFI variable store. CreateRuntimeDirectory yields a short ASCII folder for the control
 * sockets that Build places inside it. Build refers to efi-vars.fd, disk.raw and console.log by
 * bare names, so they resolve against QEMU's working directory.
 */
using System.Text;

namespace Eltatra.Core;

public sealed record QemuInstallation(string Executable, string FirmwareCode, string FirmwareVarsTemplate)
{
    /// <summary>
    /// Search order is the ELTATRA_QEMU_DIR override, then the qemu folder beside the app, then
    /// /opt/homebrew outside Windows. The first root with both an emulator and firmware wins.
    /// </summary>
    public static QemuInstallation Locate(string baseDirectory)
    {
        // The environment override is inserted at index 0 and Homebrew is appended, which gives
        // the documented search order.
        var candidates = new List<string> { Path.Combine(baseDirectory, "qemu") };
        string? env = Environment.GetEnvironmentVariable("ELTATRA_QEMU_DIR");
        // A null or empty variable is ignored, so setting it to "" falls back to the app folder.
        if (env is { Length: > 0 }) candidates.Insert(0, env);
        if (!OperatingSystem.IsWindows()) candidates.Add("/opt/homebrew");
        foreach (string root in candidates)
        {
            // Accepts a Windows-style executable at the root or a Unix-style one under bin; the
            // first that exists wins.
            string? exe = new[]
            {
                Path.Combine(root, "qemu-system-x86_64.exe"),
                Path.Combine(root, "bin", "qemu-system-x86_64"),
            }.FirstOrDefault(File.Exists);
            // Only the code image is probed, in share and then share/qemu; the vars template path
            // is taken from whichever folder held it.
            string? share = new[]
            {
                Path.Combine(root, "share"),
                Path.Combine(root, "share", "qemu"),
            }.FirstOrDefault(d => File.Exists(Path.Combine(d, "edk2-x86_64-code.fd")));
            if (exe is not null && share is not null)
                return new QemuInstallation(
                    exe,
                    Path.Combine(share, "edk2-x86_64-code.fd"),
                    Path.Combine(share, "edk2-i386-vars.fd"));
        }
        throw new WorkspaceException(MissingMessage(baseDirectory));
    }

    public static string MissingMessage(string baseDirectory)
    {
        // Both sides are made absolute before the prefix test. An app started straight from a zip
        // usually runs from an extraction under the temp folder, so that case gets the unzip hint
        // instead of the missing-folder message.
        string fullBase = Path.GetFullPath(baseDirectory);
        string tempRoot = Path.GetFullPath(Path.GetTempPath());
        if (fullBase.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
            return "程序是在压缩包里直接打开的，没有解压。请关闭程序，右键安装包 zip →「全部解压缩」，再打开解压出来的文件夹里的 EltatraPuhuiAI.exe。";
        return "找不到内置虚拟化组件（应在 " + Path.Combine(fullBase, "qemu") + "）。请确认 EltatraPuhuiAI.exe 旁边有完整的 qemu 文件夹：把安装包重新完整解压一次；如果被杀毒软件隔离，请在隔离区恢复，并把程序文件夹加入信任。";
    }
}

public sealed record MachineIdentity(Guid Uuid, string Mac)
{
    /// <summary>
    /// Lowercase hex only, so a hand-edited uppercase MAC is rejected rather than normalised.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex MacFormat =
        new("^52:54:00(:[0-9a-f]{2}){3}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static MachineIdentity LoadOrCreate(string directory)
    {
        string uuidPath = Path.Combine(directory, "machine-uuid");
        string macPath = Path.Combine(directory, "mac-address");
        Guid uuid;
        if (File.Exists(uuidPath))
        {
            // A corrupt or empty UUID stops the launch instead of being regenerated, because a new
            // UUID would change the machine the guest sees.
            if (!Guid.TryParseExact(File.ReadAllText(uuidPath).Trim(), "D", out uuid) || uuid == Guid.Empty)
                throw new WorkspaceException("虚拟机标识损坏，已停止启动以保护现有环境。");
        }
        else
        {
            uuid = Guid.NewGuid();
            AtomicWrite(uuidPath, uuid.ToString("D"));
        }
        string mac;
        if (File.Exists(macPath))
        {
            mac = File.ReadAllText(macPath).Trim();
            if (!MacFormat.IsMatch(mac)) throw new WorkspaceException("虚拟网卡配置损坏。");
        }
        else
        {
            // Three random bytes fill the last octets, e.g. 0x0a, 0xff, 0x03 gives
            // 52:54:00:0a:ff:03, which MacFormat accepts on the next load.
            byte[] bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(3);
            mac = $"52:54:00:{bytes[0]:x2}:{bytes[1]:x2}:{bytes[2]:x2}";
            AtomicWrite(macPath, mac);
        }
        return new MachineIdentity(uuid, mac);
    }

    /// <summary>
    /// The file appears complete or not at all. With overwrite false (the default), an existing
    /// target makes the move throw instead of being replaced.
    /// </summary>
    internal static void AtomicWrite(string path, string text, bool overwrite = false)
    {
        // The random suffix keeps concurrent writers from sharing a temp file; a crash before the
        // move leaves only the temp file behind.
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite);
    }
}

public sealed record QemuLaunch(
    IReadOnlyList<string> Arguments,
    string QmpSocket,
    string BridgeSocket,
    string? ShareSocket = null);

public static class QemuCommand
{
    public const string BridgePortName = "fun.reet.bridge";

    /// <summary>
    /// QEMU splits option values on commas and reads ",," as a literal comma, so C:\a,b becomes
    /// C:\a,,b.
    /// </summary>
    public static string Escape(string value) => value.Replace(",", ",,");

    public static QemuLaunch Build(
        QemuInstallation qemu,
        string workspace,
        VmSettings settings,
        MachineIdentity identity,
        string runtimeDirectory,
        string? installerIso,
        string display,
        bool share = false,
        string? audioDriver = null)
    {
        // The ISO path is passed straight into the drive option, and only printable ASCII is
        // allowed there.
        if (installerIso is not null && !IsAscii(installerIso))
            throw new WorkspaceException("安装镜像的路径不能包含中文或其他非英文字符，请把 ISO 放到例如 D:\\iso\\ 这样的英文目录后重新选择。");
        // Unix socket paths must fit the fixed sun_path buffer, so all three paths are checked
        // even when sharing is off.
        const int SunPathLimit = 100;
        string qmpSocket = Path.Combine(runtimeDirectory, "qmp.sock");
        string bridgeSocket = Path.Combine(runtimeDirectory, "bridge.sock");
        string shareSocket = Path.Combine(runtimeDirectory, "share.sock");
        foreach (string path in new[] { qmpSocket, bridgeSocket, shareSocket })
        {
            if (Encoding.UTF8.GetByteCount(path) > SunPathLimit)
                throw new WorkspaceException("运行目录路径过长，无法创建本地控制通道。");
        }
        // Unknown accelerator names pass through unchanged; whpx and tcg get extra tuning options.
        string accel = settings.Accelerator switch
        {
            "whpx" => "whpx,kernel-irqchip=off",
            "tcg" => "tcg,thread=multi",
            _ => settings.Accelerator,
        };
        string? cpuOverride = Environment.GetEnvironmentVariable("ELTATRA_QEMU_CPU");
        // An unset or empty ELTATRA_QEMU_CPU falls back to max.
        string cpu = cpuOverride is { Length: > 0 } ? cpuOverride : "max";
        var arguments = new List<string>
        {
            "-name", "EltatraPuhuiAI",
            "-nodefaults", "-no-user-config",
            "-machine", "q35",
            "-accel", accel,
            "-cpu", cpu,
            "-smp", settings.Cpus.ToString(),
            "-m", $"{settings.MemoryGiB}G",
            "-smbios", $"type=1,manufacturer=Eltatra,product=EltatraPuhuiAI,uuid={identity.Uuid:D}",
            "-drive", "if=pflash,format=raw,unit=0,readonly=on,file=" + Escape(qemu.FirmwareCode),
            "-drive", "if=pflash,format=raw,unit=1,file=" + Escape("efi-vars.fd"),
            "-drive", "id=disk0,if=none,format=raw,cache=writeback,discard=unmap,file=" + Escape("disk.raw"),
            "-device", "virtio-blk-pci,drive=disk0,bootindex=1",
        };
        // The CD's bootindex 0 ranks above the disk's 1, so firmware tries the installer first.
        if (installerIso is not null)
        {
            arguments.AddRange(new[]
            {
                "-drive", "id=cd0,if=none,media=cdrom,readonly=on,file=" + Escape(installerIso),
                "-device", "ide-cd,drive=cd0,bus=ide.0,bootindex=0",
            });
        }
        // With server=on and wait=off, QEMU listens on the bridge socket without blocking startup
        // until a host client connects.
        arguments.AddRange(new[]
        {
            "-netdev", "user,id=net0",
            "-device", "virtio-net-pci,netdev=net0,mac=" + identity.Mac,
            "-device", "virtio-vga",
            "-device", "qemu-xhci,id=xhci",
            "-device", "usb-kbd,bus=xhci.0",
            "-device", "usb-tablet,bus=xhci.0",
            "-device", "virtio-rng-pci",
            "-device", "virtio-balloon-pci",
            "-device", "virtio-serial-pci,id=vser0",
            "-chardev", "socket,id=bridge,path=" + Escape(bridgeSocket) + ",server=on,wait=off",
            "-device", "virtserialport,bus=vser0.0,chardev=bridge,name=" + BridgePortName,
            "-chardev", "qemu-vdagent,id=vdagent,clipboard=on,mouse=off",
            "-device", "virtserialport,bus=vser0.0,chardev=vdagent,name=com.redhat.spice.0",
        });
        // Without server=on, QEMU connects to the share socket as a client and retries every 1000
        // ms, so the host side must listen there.
        if (share)
        {
            arguments.AddRange(new[]
            {
                "-chardev", "socket,id=share,path=" + Escape(shareSocket) + ",reconnect-ms=1000",
                "-device", "virtserialport,bus=vser0.0,chardev=share,name=" + SharedFolderServer.PortName,
            });
        }
        // Only Microphone == true adds capture; null and false both give output-only audio.
        if (audioDriver is not null)
        {
            arguments.AddRange(new[]
            {
                "-audiodev", audioDriver + ",id=snd0",
                "-device", "ich9-intel-hda,id=hda",
                "-device", (settings.Microphone == true ? "hda-duplex" : "hda-output") + ",audiodev=snd0,bus=hda.0",
            });
        }
        arguments.AddRange(new[]
        {
            "-chardev", "socket,id=qmp,path=" + Escape(qmpSocket) + ",server=on,wait=off",
            "-mon", "chardev=qmp,mode=control",
            "-serial", "file:console.log",
            "-display", display,
        });
        // ShareSocket is non-null exactly when the share port was added.
        return new QemuLaunch(arguments, qmpSocket, bridgeSocket, share ? shareSocket : null);
    }

    // 主机默认音频后端：Windows 用 dsound，Mac 用 coreaudio，其他平台给 none。
    public static string DefaultAudioDriver =>
        OperatingSystem.IsWindows() ? "dsound" : OperatingSystem.IsMacOS() ? "coreaudio" : "none";
    /// <summary>
    /// The range runs from space to tilde, so tabs, newlines and any non-ASCII character fail.
    /// </summary>
    public static bool IsAscii(string path) => path.All(c => c >= ' ' && c <= '~');

    public static void PrepareFirmware(QemuInstallation qemu, string workspace)
    {
        string target = Path.Combine(workspace, "efi-vars.fd");
        // An existing store is kept so EFI variables saved by the guest survive later launches.
        if (File.Exists(target)) return;
        // Copy-then-move means a half-copied template never appears under the real name.
        string temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
        File.Copy(qemu.FirmwareVarsTemplate, temp);
        File.Move(temp, target, overwrite: false);
    }

    // 路径不经过任何本地化字符。首选系统临时目录；若其路径含中文（如 Windows
    // 的中文用户名）则回退到 ASCII 的公共数据目录。
    public static string CreateRuntimeDirectory()
    {
        // Four random bytes give an 8-char hex suffix, e.g. eltatra-1a2b3c4d.
        string name = "eltatra-" + Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
        // The system temp path is tried first. The second base is ASCII-only:
        // CommonApplicationData on Windows, /tmp elsewhere.
        var bases = new List<string> { Path.GetTempPath() };
        if (OperatingSystem.IsWindows())
            bases.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EltatraPuhuiAI", "run"));
        else bases.Add("/tmp");
        foreach (string root in bases)
        {
            string dir = Path.Combine(root, name);
            // The 80-byte cap leaves room for the socket names under Build's 100-byte limit, e.g.
            // 80 + "/bridge.sock" (12) = 92.
            if (!dir.All(char.IsAscii) || Encoding.UTF8.GetByteCount(dir) > 80) continue;
            try
            {
                if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dir);
                else Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                return dir;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        throw new WorkspaceException("无法创建本地控制通道目录。");
    }
}
