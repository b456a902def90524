/*
 * Serves one host directory to a Linux guest as a 9P2000.L file system over a Unix stream socket.
 * ServeAsync accepts one connection at a time. ServeStreamAsync cuts the byte stream into
 * size-prefixed messages. Handle decodes each message with Reader, dispatches on its type byte and
 * builds the reply with Writer. Requests on a connection run strictly one after another, so the
 * fid table, the path-to-qid map, msize and the open FileStreams are only touched by one request
 * at a time. Guest names pass through Child and Inside before any host path is used, and host
 * exceptions become Linux errno values in Rlerror replies.
 */
using System.Net.Sockets;
using System.Text;

namespace Eltatra.Core;

/// <summary>
/// 经 Unix domain socket 把宿主文件夹以 9P2000.L 共享给 Linux guest 的服务。
/// 连接上的字节流直接当 9P2000.L 消息流处理。
/// </summary>
public sealed class SharedFolderServer
{
    public const string PortName = "fun.velmevia.share";

    /// <summary>报给 guest 的属主 uid/gid：映像共享用户。</summary>
    public const uint GuestUid = 1000;

    /// <summary>
    /// Linux errno numbers, sent to the guest as-is whatever the host OS is.
    /// </summary>
    const int EPERM = 1, ENOENT = 2, EIO = 5, EBADF = 9, EACCES = 13, EEXIST = 17,
              EXDEV = 18, ENOTDIR = 20, EISDIR = 21, EINVAL = 22, ENOSPC = 28,
              EROFS = 30, ENAMETOOLONG = 36, ENOTEMPTY = 39, EOPNOTSUPP = 95, ENODATA = 61;

    /// <summary>
    /// Caps both the frame size accepted by ServeStreamAsync and the msize granted in Version, at 1
    /// MiB.
    /// </summary>
    const uint MaxMessage = 1024 * 1024;

    /// <summary>
    /// Linux open flag bits as they arrive in Tlopen and Tlcreate; the low two bits (O_ACCMODE)
    /// give 0 for read-only, 1 for write-only and 2 for read-write.
    /// </summary>
    const uint O_ACCMODE = 3, O_WRONLY = 1, O_RDWR = 2, O_CREAT = 0x40, O_EXCL = 0x80,
               O_TRUNC = 0x200, O_APPEND = 0x400;

    /// <summary>
    /// File-type bits that GetAttr ORs with one of the permission sets.
    /// </summary>
    const int S_IFDIR = 0x4000, S_IFREG = 0x8000,
              ModeRwx = 511, ModeRx = 365, ModeRw = 438, ModeR = 292; // 0777、0555、0666、0444

    /// <summary>
    /// Read once; when it is "1", Handle writes each request's outcome to stderr.
    /// </summary>
    static readonly bool Trace = Environment.GetEnvironmentVariable("ELTATRA_9P_TRACE") == "1";

    public string Root { get; }
    public bool ReadOnly { get; }
    readonly Action<string>? log;
    /// <summary>
    /// Compares host paths, including Root and the keys of paths, case-insensitively on Windows so
    /// that two spellings of one file are treated as the same path.
    /// </summary>
    readonly StringComparer names = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    readonly StringComparison nameCase = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// Guest fid number to host path plus open state; emptied by Reset whenever a session ends or a
    /// new Tversion arrives.
    /// </summary>
    readonly Dictionary<uint, Fid> fids = new();
    /// <summary>
    /// Gives each host path a stable qid.path number. It is not cleared by Reset, so a path keeps
    /// its number across reconnects; Delete and Move keep it current.
    /// </summary>
    readonly Dictionary<string, ulong> paths;
    /// <summary>
    /// Used until Tversion negotiates a value; Read and ReadDir subtract 11 from it for their reply
    /// headers.
    /// </summary>
    uint msize = 65536;
    ulong nextPath = 1;
    /// <summary>
    /// Only gates the one-time mount log message.
    /// </summary>
    bool attached;

    public SharedFolderServer(string root, bool readOnly, Action<string>? log = null)
    {
        // Normalised to a full path without a trailing separator, so Inside can add exactly one
        // separator when it tests prefixes.
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var drive = Path.GetPathRoot(Root);
        // Rejects a whole volume on Windows, e.g. a root of D:\ that equals its own path root and
        // is three characters long.
        if (drive is not null && Path.TrimEndingDirectorySeparator(drive) == Root
            && Root.Length <= 3 && OperatingSystem.IsWindows()) // 跳过盘符尾的 "\"
            throw new WorkspaceException("不能共享整个磁盘，请选择一个文件夹。");
        ReadOnly = readOnly;
        this.log = log;
        // Uses the same comparer, so a case-only difference on Windows maps to one qid number.
        paths = new(names);
    }

    /// <summary>在 Unix 路径上监听并服务；先 bind+listen，guest 才能连上来挂载。</summary>
    public async Task ServeAsync(string socketPath, CancellationToken ct)
    {
        // The listener is disposed when serving ends, which also closes the bound socket.
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        // Backlog of one pending connection; the accept loop serves connections one after another.
        listener.Listen(1);
        await ServeAsync(listener, ct);
    }

    /// <summary>在已监听的 Unix 流套接字上服务；每个 AcceptAsync 的连接对应一次 guest 挂载。
    /// 连接断开就清空 fid 表（mount 已断，下一次挂载重新 version/attach），继续等下一个。</summary>
    public async Task ServeAsync(Socket listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket session;
            // Cancellation or a closed listener ends the whole server rather than one session.
            try { session = await listener.AcceptAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { break; } // 仅监听器被关闭（dispose）时走到这里
            // The NetworkStream does not own the socket; the outer using disposes it.
            using (session)
            using (var stream = new NetworkStream(session, ownsSocket: false))
            {
                // Cancellation stops the server, while I/O and socket errors end only this
                // session. The finally clause closes every open file so host handles are released
                // before the next mount.
                try { await ServeStreamAsync(stream, ct); }
                catch (OperationCanceledException) { break; }
                catch (Exception e) when (e is IOException or SocketException)
                { /* guest 断链/VM 退出：回到外层继续等（重启后 guest 重新挂载） */ }
                finally { Reset(); }
            }
        }
    }

    /// <summary>读一条 9P 消息的 size+body 作为帧，进 Handle，把应答整条写回。
    /// 流上相邻的 9P 消息靠 size 字段分帧，guest 发来的多条请求可能挤在一次读里。
    /// 单条消息可能被拆成多段到达，用 ReadExactlyAsync 收齐。</summary>
    public async Task ServeStreamAsync(Stream stream, CancellationToken ct)
    {
        var size = new byte[4];
        var reply = new Writer();
        while (!ct.IsCancellationRequested)
        {
            // At end of stream ReadExactlyAsync throws EndOfStreamException, an IOException, so a
            // guest disconnect reaches ServeAsync as an ordinary session end.
            await stream.ReadExactlyAsync(size, ct);
            var total = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(size);
            // Seven bytes is the smallest message: size 4, type 1, tag 2. Throwing here ends the
            // session because the stream can no longer be framed.
            if (total is < 7 or > MaxMessage) throw new IOException("bad 9P message size");
            // The body excludes the 4-byte size field and starts with type and tag.
            var body = new byte[total - 4];
            await stream.ReadExactlyAsync(body, ct);
            reply.Reset();
            Handle(body, reply);
            // Finish patches in the total size. The write is awaited before the next loop reuses
            // the Writer's buffer.
            await stream.WriteAsync(reply.Finish(), ct);
        }
    }

    /// <summary>
    /// Closes every fid's stream and forgets all fids; the qid numbers in paths and nextPath
    /// survive.
    /// </summary>
    void Reset()
    {
        foreach (var f in fids.Values) f.Close();
        fids.Clear();
    }

    void Handle(byte[] body, Writer w)
    {
        // Frames under 7 bytes were rejected, so the body holds at least type and tag and these
        // reads, made outside the try, cannot fail.
        var r = new Reader(body);
        var type = r.U8();
        var tag = r.U16();
        try
        {
            // Each 9P reply type is the request type plus one. Begin restarts the buffer, so an
            // error handler that calls Begin again discards any half-written reply.
            w.Begin((byte)(type + 1), tag);
            switch (type)
            {
                case 100: Version(r, w); break;
                case 104: Attach(r, w); break;
                case 110: Walk(r, w); break;
                case 24: GetAttr(r, w); break;
                case 26: SetAttr(r, w); break;
                case 12: LOpen(r, w); break;
                case 14: LCreate(r, w); break;
                case 116: Read(r, w); break;
                case 118: Write(r, w); break;
                case 120: Clunk(r); break;
                case 122: Remove(r); break;
                case 40: ReadDir(r, w); break;
                case 72: MkDir(r, w); break;
                case 76: UnlinkAt(r); break;
                case 74: RenameAt(r); break;
                case 20: Rename(r); break;
                case 8: StatFs(w); break;
                case 50: Fsync(r); break;
                case 52: w.U8(0); break; // lock → 总是成功
                case 54: GetLock(r, w); break;
                // In 9P2000.L, 30 and 32 are the xattr requests, and 16, 18 and 70 are symlink,
                // mknod and link; the share supports none of them.
                case 30: case 32: throw new P9Error(EOPNOTSUPP);
                case 22: throw new P9Error(EINVAL); // readlink：不提供符号链接
                case 16: case 18: case 70: throw new P9Error(EPERM);
                default: throw new P9Error(EOPNOTSUPP);
            }
        }
        catch (P9Error e)
        {
            // Type 7 is Rlerror, whose only payload is the errno.
            w.Begin(7, tag);
            w.U32((uint)e.Errno);
            if (Trace) Console.Error.WriteLine($"9p T{type} → error {e.Errno}: {e.Message}");
            return;
        }
        catch (Exception e)
        {
            w.Begin(7, tag);
            w.U32((uint)Errno(e));
            if (Trace) Console.Error.WriteLine($"9p T{type} → error {Errno(e)}: {e.Message}");
            return;
        }
        if (Trace) Console.Error.WriteLine($"9p T{type} → R{type + 1} ({w.Length} bytes)");
    }

    /// <summary>
    /// The first matching arm wins. For example, an IOException with HResult 0x800700B7 has low 16
    /// bits 183 and maps to EEXIST, and one with HResult 17 maps to EEXIST through the errno arm.
    /// </summary>
    static int Errno(Exception e) => e switch
    {
        P9Error pe                    => pe.Errno,
        FileNotFoundException
        or DirectoryNotFoundException => ENOENT,
        UnauthorizedAccessException   => EACCES,
        PathTooLongException          => ENAMETOOLONG,
        // errno values come first: they are small numbers that Win32 codes also use (39 is
        // ERROR_HANDLE_DISK_FULL), and a Windows HResult never equals one.
        IOException ioe when ioe.HResult == ENOSPC                           => ENOSPC,
        IOException ioe when ioe.HResult == EEXIST                           => EEXIST,
        IOException ioe when ioe.HResult is ENOTEMPTY or 66 /* macOS ENOTEMPTY */ => ENOTEMPTY,
        IOException ioe when (ioe.HResult & 0xFFFF) == ERROR_HANDLE_DISK_FULL
                                     || (ioe.HResult & 0xFFFF) == ERROR_DISK_FULL => ENOSPC,
        IOException ioe when (ioe.HResult & 0xFFFF) == ERROR_FILE_EXISTS
                                     || (ioe.HResult & 0xFFFF) == ERROR_ALREADY_EXISTS => EEXIST,
        IOException ioe when (ioe.HResult & 0xFFFF) == ERROR_DIR_NOT_EMPTY             => ENOTEMPTY,
        IOException ioe when (ioe.HResult & 0xFFFF) == ERROR_SHARING_VIOLATION
                                     || (ioe.HResult & 0xFFFF) == ERROR_LOCK_VIOLATION  => EACCES,
        _ => EIO
    };

    // Win32 错误码（出自 winerror.h）：System.IO 异常在 Windows 上带的是 HResult = 0x80070000|code。
    // 其他系统上 HResult 就是 errno 本身。
    const int ERROR_FILE_EXISTS       = 80;   // 文件已存在
    const int ERROR_ALREADY_EXISTS    = 183;  // 目录已存在
    const int ERROR_DIR_NOT_EMPTY     = 145;
    const int ERROR_HANDLE_DISK_FULL  = 39;
    const int ERROR_SHARING_VIOLATION = 32;
    const int ERROR_LOCK_VIOLATION    = 33;
    const int ERROR_DISK_FULL         = 112;

    /// <summary>
    /// Any fid the guest never created, or has already clunked, yields EBADF.
    /// </summary>
    Fid Get(uint fid)
    {
        if (!fids.TryGetValue(fid, out var f)) throw new P9Error(EBADF);
        return f;
    }

    /// <summary>
    /// Called before the first host change in each mutating request, so a read-only share answers
    /// EROFS and leaves the host unchanged.
    /// </summary>
    void NotReadOnly() { if (ReadOnly) throw new P9Error(EROFS); }

    /// <summary>名字必须是 Linux 单个路径成分，且所得路径不得跑出共享根。</summary>
    string Child(string dir, string name)
    {
        // Allows exactly one path component. The backslash is rejected as well because Windows
        // treats it as a separator.
        if (name.Length == 0 || name == "." || name == ".." || name.Contains('/') || name.Contains('\\') || name.Contains('\0'))
            throw new P9Error(EINVAL);
        // Counted in UTF-8 bytes like Linux NAME_MAX; 100 three-byte CJK characters come to 300
        // bytes and are rejected.
        if (Encoding.UTF8.GetByteCount(name) > 255) throw new P9Error(ENAMETOOLONG);
        // Characters Windows forbids, plus trailing dots and spaces, which Windows strips and
        // which would otherwise let two guest names reach one host file.
        if (OperatingSystem.IsWindows() && (name.IndexOfAny([':', '*', '?', '"', '<', '>', '|']) >= 0
            || name.Any(c => c < ' ') || name.EndsWith('.') || name.EndsWith(' ')))
            throw new P9Error(EINVAL);
        var full = Path.Combine(dir, name);
        // Second check after name validation: the resolved path must still lie under Root.
        if (!Inside(full)) throw new P9Error(EACCES);
        return full;
    }

    bool Inside(string full)
    {
        // The path must equal Root or start with Root plus one separator, so /share-other is not
        // accepted as lying inside /share.
        var f = Path.GetFullPath(full);
        return names.Equals(f, Root)
            || f.StartsWith(Root + Path.DirectorySeparatorChar, nameCase);
    }

    /// <summary>
    /// Evaluated fresh on every call; nothing caches whether a path is a file or a directory.
    /// </summary>
    static bool IsDir(string p) => Directory.Exists(p);

    ulong PathId(string p)
    {
        // Numbers are handed out on first sight, starting at 1, and never reused.
        if (!paths.TryGetValue(p, out var id)) paths[p] = id = nextPath++;
        return id;
    }

    /// <summary>
    /// Writes the 13-byte qid: type (0x80 for a directory, 0 for a file), version and path number.
    /// A vanished path gives ENOENT.
    /// </summary>
    void Qid(Writer w, string p)
    {
        var dir = IsDir(p);
        if (!dir && !File.Exists(p)) throw new P9Error(ENOENT);
        w.U8(dir ? (byte)0x80 : (byte)0x00);
        w.U32(0); // version：恒 0——同一路径的 mtime 我们根本不维护
        w.U64(PathId(p));
    }

    // ------------------------------------------------------------------ 协议

    void Version(Reader r, Writer w)
    {
        var ask = r.U32();
        var version = r.Str();
        // A new Tversion starts a new session, so earlier fids are dropped.
        Reset();
        // E.g. a request of 512 KiB is granted in full, 2 MiB becomes 1 MiB, and 1000 bytes
        // becomes 4096.
        msize = Math.Clamp(ask, 4096u, MaxMessage);
        w.U32(msize);
        w.Str(version.StartsWith("9P2000.L") ? "9P2000.L" : "unknown");
    }

    void Attach(Reader r, Writer w)
    {
        var fid = r.U32();
        r.U32();    // afid
        r.Str();    // uname
        r.Str();    // aname
        r.U32();    // n_uname
        // afid and the user names are ignored; every attach gets the share root.
        if (!Directory.Exists(Root)) throw new P9Error(ENOENT);
        // A fid number already in use is refused rather than replaced.
        if (fids.ContainsKey(fid)) throw new P9Error(EBADF);
        fids[fid] = new Fid(Root);
        Qid(w, Root);
        if (!attached) { attached = true; log?.Invoke("Linux 已挂载共享文件夹"); }
    }

    void Walk(Reader r, Writer w)
    {
        var fid = r.U32();
        var clone = r.U32();
        var n = r.U16();
        var f = Get(fid);
        // newfid must be unused unless it is the same as fid, in which case fid itself moves.
        if (clone != fid && fids.ContainsKey(clone)) throw new P9Error(EBADF);
        var path = f.Path;
        var walked = new Writer(); // 子消息放独立 buffer：失败时整条丢弃（无进度）
        int done = 0;
        for (int i = 0; i < n; i++)
        {
            var name = r.Str();
            string next;
            // ".." at the root stays at the root, so a walk cannot climb out of the share.
            if (name == "..") next = names.Equals(path, Root) ? Root : Path.GetDirectoryName(path)!;
            else if (name == ".") next = path;
            else
            {
                if (!IsDir(path)) break; // 文件中途撞上 "/x"：零进度
                // A bad first name fails the whole request with Child's errno; a bad later name
                // only stops the walk with partial progress.
                try { next = Child(path, name); }
                catch (P9Error) when (i > 0) { break; } // 部分进度
            }
            // Each step must exist on the host; a missing first name is an error, a later one just
            // stops the walk.
            if (!IsDir(next) && !File.Exists(next))
            {
                if (i == 0) throw new P9Error(ENOENT);  // 零进度 → Lerror
                break;
            }
            path = next;
            done++;
            Qid(walked, path);
        }
        // Reached, e.g., when the first name is applied to a regular file and the loop breaks with
        // nothing walked.
        if (n > 0 && done == 0) throw new P9Error(ENOENT); // 首个成分即失败
        // With n == 0 this clones fid onto newfid. A partial walk returns its qids but changes no
        // fid.
        if (done == n) // 只有完整走完才成功（新 fid 同路径也算）
        {
            if (clone == fid) f.Path = path;
            else fids[clone] = new Fid(path);
        }
        // nwqid, followed by one qid per walked name.
        w.U16((ushort)done);
        w.Bytes(walked.Payload);
    }

    void GetAttr(Reader r, Writer w)
    {
        var f = Get(r.U32());
        r.U64(); // request_mask：忽略
        var p = f.Path;
        // A path that is neither a file nor a directory goes through FileInfo, whose Exists is
        // false.
        FileSystemInfo info = IsDir(p) ? new DirectoryInfo(p) : new FileInfo(p);
        if (!info.Exists) throw new P9Error(ENOENT);
        var isDir = info is DirectoryInfo;
        // Directories report a fixed size of 4096.
        var size = isDir ? 4096L : ((FileInfo)info).Length;

        const ulong valid = 0x7FF; // 基本属性全有效（mode…blocks）

        // E.g. a writable file gives 0x8000 | 438, which is octal 100666; a directory on a
        // read-only share gives octal 40555.
        uint mode = (uint)((isDir ? S_IFDIR : S_IFREG)
                           | (ReadOnly ? (isDir ? ModeRx : ModeR) : (isDir ? ModeRwx : ModeRw)));

        w.U64(valid);
        Qid(w, p);
        w.U32(mode);
        w.U32(GuestUid); // uid/gid：一律报映像共享用户
        w.U32(GuestUid);
        // nlink is 2 for directories and 1 for files.
        w.U64(isDir ? 2u : 1u);
        w.U64(0); // rdev
        w.U64((ulong)size);
        w.U64(4096); // blksize
        // Counted in 512-byte blocks: a 1000-byte file gives (1000 + 511) / 512 = 2.
        w.U64((ulong)((size + 511) / 512));
        // Written in the Rgetattr order atime, mtime, ctime, btime.
        Time(w, info.LastAccessTimeUtc);
        Time(w, info.LastWriteTimeUtc);
        Time(w, info.LastWriteTimeUtc); // ctime 就用 mtime
        Time(w, info.CreationTimeUtc);
        w.U64(0); w.U64(0); // gen、data_version 未设
    }

    static void Time(Writer w, DateTime utc)
    {
        // Times before 1970 are clamped to 0. A tick is 100 ns, so 1.5 s after the epoch is
        // 15,000,000 ticks, giving 1 s and 5,000,000 × 100 = 500,000,000 ns.
        var t = utc - DateTime.UnixEpoch;
        long ticks = Math.Max(0, t.Ticks);
        w.U64((ulong)(ticks / TimeSpan.TicksPerSecond));
        w.U64((ulong)(ticks % TimeSpan.TicksPerSecond * 100));
    }

    void SetAttr(Reader r, Writer w)
    {
        // Uses the guest's seconds and nanoseconds when the matching *_SET bit is present;
        // otherwise the time is set to now.
        static DateTime Stamp(ulong sec, ulong nsec, bool set)
            => set ? DateTime.UnixEpoch.AddTicks((long)sec * TimeSpan.TicksPerSecond + (long)nsec / 100)
                   : DateTime.UtcNow;
        var f = Get(r.U32());
        var valid = r.U32();
        r.U32(); r.U32(); r.U32(); // mode/uid/gid：忽略
        var size = r.U64();
        var atimeSec = r.U64(); var atimeNsec = r.U64();
        var mtimeSec = r.U64(); var mtimeNsec = r.U64();

        // Bit values of the 9P2000.L setattr valid mask.
        const uint SIZE = 0x8, ATIME = 0x10, MTIME = 0x20, ATIME_SET = 0x80, MTIME_SET = 0x100;
        // A request setting only mode, uid or gid succeeds without touching the file, even on a
        // read-only share.
        if ((valid & (SIZE | ATIME | MTIME)) == 0) return; // 只有权限/属主：没东西可改
        NotReadOnly();
        var p = f.Path;
        if ((valid & SIZE) != 0)
        {
            if (IsDir(p)) throw new P9Error(EISDIR);
            // Truncation goes through the fid's own stream when it is writable, otherwise through
            // a short-lived handle that shares access with any open ones.
            var s = f.Stream;
            if (s is { CanWrite: true }) s.SetLength((long)size);
            else using (var tmp = new FileStream(p, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                     tmp.SetLength((long)size);
        }
        if ((valid & MTIME) != 0)
        {
            var t = Stamp(mtimeSec, mtimeNsec, (valid & MTIME_SET) != 0);
            if (IsDir(p)) Directory.SetLastWriteTimeUtc(p, t);
            else File.SetLastWriteTimeUtc(p, t);
        }
        if ((valid & ATIME) != 0)
        {
            var t = Stamp(atimeSec, atimeNsec, (valid & ATIME_SET) != 0);
            if (IsDir(p)) Directory.SetLastAccessTimeUtc(p, t);
            else File.SetLastAccessTimeUtc(p, t);
        }
    }

    void LOpen(Reader r, Writer w)
    {
        var f = Get(r.U32());
        var flags = r.U32();
        // A fid can be opened only once; a second Tlopen, or Tlopen on a fid already listed by
        // ReadDir, gives EBADF.
        if (f.Stream is not null || f.Entries is not null) throw new P9Error(EBADF);
        Open(f, flags, create: false);
        Qid(w, f.Path);
        w.U32(0);   // iounit：0 = 按 msize 来，交给 VFS 自己分段
    }

    void Open(Fid f, uint flags, bool create)
    {
        var p = f.Path;
        // Directories open only with access mode 0, and no stream is kept for them.
        if (IsDir(p))
        {
            if ((flags & O_ACCMODE) != 0) throw new P9Error(EISDIR);
            return; // 目录走 ReadDir：按 offset 分页
        }
        var writeable = (flags & O_ACCMODE) is O_WRONLY or O_RDWR;
        // O_TRUNC or creation also needs a writable share, even when the access mode is read-only.
        if (writeable || (flags & O_TRUNC) != 0 || create) NotReadOnly();
        // E.g. O_RDWR|O_TRUNC opens with Truncate, O_RDONLY|O_TRUNC plain Open, a create with
        // O_EXCL CreateNew (an existing file then maps to EEXIST in Errno), and any other create
        // OpenOrCreate.
        var mode = create ? ((flags & O_EXCL) != 0 ? FileMode.CreateNew : FileMode.OpenOrCreate)
                 : ((flags & O_TRUNC) != 0 && writeable ? FileMode.Truncate : FileMode.Open);
        var access = (flags & O_ACCMODE) switch
        {
            O_WRONLY => FileAccess.Write,
            O_RDWR => FileAccess.ReadWrite,
            _ => FileAccess.Read
        };
        // 新建文件时至少要能写。
        if (create && access == FileAccess.Read) access = FileAccess.ReadWrite;
        // A buffer size of 1 turns off FileStream buffering, so each write goes straight to the OS
        // and is visible to other handles on the same file.
        f.Stream = new FileStream(p, mode, access, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.None);
        // OpenOrCreate keeps existing contents, so truncation on create is done after opening.
        if (create && (flags & O_TRUNC) != 0 && f.Stream.CanWrite) f.Stream.SetLength(0);
        // When set, Write ignores the guest's offset and writes at the current end of the file.
        f.Append = (flags & O_APPEND) != 0;
    }

    void LCreate(Reader r, Writer w)
    {
        var f = Get(r.U32());
        var name = r.Str();
        var flags = r.U32();
        r.U32(); // mode
        r.U32(); // gid
        NotReadOnly();
        // The fid must name a directory; it is turned into the new file only after the open
        // succeeds.
        if (!IsDir(f.Path)) throw new P9Error(ENOTDIR);
        var p = Child(f.Path, name);
        if (IsDir(p)) throw new P9Error(EISDIR);
        // Opening through a temporary Fid means that a failed create leaves the directory fid
        // untouched.
        var tmp = new Fid(p);
        Open(tmp, flags | O_CREAT, create: true);
        f.Close();              // 原 fid 原地变新文件（按规范）
        f.Path = p;
        f.Stream = tmp.Stream;
        f.Append = tmp.Append;
        Qid(w, p);
        w.U32(0);
    }

    void Read(Reader r, Writer w)
    {
        var f = Get(r.U32());
        var offset = r.U64();
        var count = r.U32();
        // A fid that was never opened has no stream: a directory gets EISDIR and a file gets
        // EBADF.
        var s = f.Stream ?? throw new P9Error(IsDir(f.Path) ? EISDIR : EBADF);
        if (!s.CanRead) throw new P9Error(EBADF);
        // With msize 65536, at most 65525 data bytes are returned.
        count = Math.Min(count, msize - 11); // Rread 头：size+type+tag+u32 count
        var buf = new byte[count];
        s.Position = (long)offset; // 并发无关：顺序执行
        int n = 0;
        // Loops so that a short reply means end of file rather than a partial OS read.
        while (n < count)
        {
            var got = s.Read(buf, n, (int)count - n);
            if (got == 0) break;
            n += got;
        }
        w.U32((uint)n);
        w.Bytes(buf.AsSpan(0, n));
    }

    void Write(Reader r, Writer w)
    {
        var f = Get(r.U32());
        var offset = r.U64();
        var count = r.U32();
        NotReadOnly();
        var s = f.Stream ?? throw new P9Error(EBADF);
        if (!s.CanWrite) throw new P9Error(EBADF);
        // A count larger than the bytes left in the body fails with EINVAL from Reader.
        var data = r.Take((int)count);
        s.Position = f.Append ? s.Length : (long)offset;
        s.Write(data);
        // The full count is reported because FileStream.Write either writes everything or throws.
        w.U32(count);
    }

    void Clunk(Reader r)
    {
        var fid = r.U32();
        var f = Get(fid);
        // The fid is removed before Close, so it is gone even if closing throws.
        fids.Remove(fid);
        f.Close();
    }

    // Tremove：先 clunk（即便删除失败 fid 也被丢弃）
    void Remove(Reader r)
    {
        var fid = r.U32();
        var f = Get(fid);
        fids.Remove(fid);
        f.Close();
        NotReadOnly();
        // The share root can never be removed.
        if (names.Equals(f.Path, Root)) throw new P9Error(EACCES);
        Delete(f.Path, IsDir(f.Path));
    }

    void Delete(string p, bool dir)
    {
        if (dir)
        {
            // Follows rmdir: the target must be a directory and must be empty.
            if (!IsDir(p)) throw new P9Error(File.Exists(p) ? ENOTDIR : ENOENT);
            if (Directory.EnumerateFileSystemEntries(p).Any()) throw new P9Error(ENOTEMPTY);
            Directory.Delete(p);
        }
        else
        {
            if (IsDir(p)) throw new P9Error(EISDIR);
            if (!File.Exists(p)) throw new P9Error(ENOENT);
            var attr = File.GetAttributes(p);
            if ((attr & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(p, attr & ~FileAttributes.ReadOnly); // 只读位去掉再删
            File.Delete(p);
        }
        // Only the exact path is forgotten; a removed directory had to be empty, so it has no
        // descendants in the map.
        paths.Remove(p);
    }

    void ReadDir(Reader r, Writer w)
    {
        var f = Get(r.U32());
        var offset = r.U64();
        var count = r.U32();
        if (!IsDir(f.Path)) throw new P9Error(ENOTDIR);
        // offset 为 0 或尚无快照时重新列目录；之后按 offset 在快照里续读。
        if (offset == 0 || f.Entries is null)
        {
            // "." and ".." come first, and ".." of the root is the root. Offsets are indexes into
            // this snapshot.
            var list = new List<(string, string)> { (".", f.Path), ("..", names.Equals(f.Path, Root) ? Root : Path.GetDirectoryName(f.Path)!) };
            foreach (var p in Directory.EnumerateFileSystemEntries(f.Path))
            {
                var name = Path.GetFileName(p);
                if (Encoding.UTF8.GetByteCount(name) > 255) continue; // NAME_MAX：读目录只跳过
                list.Add((name, p));
            }
            f.Entries = list;
        }
        count = Math.Min(count, msize - 11);
        var body = new Writer();
        // Entry i reports offset i + 1. If entries 0 to 3 fit in one reply, the last reported
        // offset is 4, and the next request starts at index 4.
        for (int i = (int)offset; i < f.Entries.Count; i++)
        {
            var (name, p) = f.Entries[i];
            var dir = IsDir(p);
            // Entries deleted since the snapshot are skipped.
            if (!dir && !File.Exists(p)) continue;
            // Per-entry size: 13-byte qid, 8-byte offset, 1-byte type and a 2-byte name length,
            // plus the name.
            var sz = 24 + Encoding.UTF8.GetByteCount(name);
            if (body.Length + sz > count) break;
            Qid(body, p);
            body.U64((ulong)(i + 1)); // offset：下一条的位置（1 起）
            // Linux dirent types: DT_DIR is 4 and DT_REG is 8.
            body.U8(dir ? (byte)4 : (byte)8);
            body.Str(name);
        }
        // Treaddir data is the byte count followed by the packed entries.
        w.U32((uint)body.Length);
        w.Bytes(body.Payload);
    }

    // ----- mkdir / unlinkat / renameat / rename / statfs / fsync

    void MkDir(Reader r, Writer w)
    {
        var f = Get(r.U32());
        var name = r.Str();
        // The mode and gid fields are ignored.
        r.U32(); r.U32();
        NotReadOnly();
        var p = Child(f.Path, name);
        // Any existing entry, file or directory, gives EEXIST.
        if (IsDir(p) || File.Exists(p)) throw new P9Error(EEXIST);
        Directory.CreateDirectory(p);
        Qid(w, p);
    }

    void UnlinkAt(Reader r)
    {
        var f = Get(r.U32());
        var name = r.Str();
        var flags = r.U32();
        NotReadOnly();
        Delete(Child(f.Path, name), (flags & 0x200) != 0); // AT_REMOVEDIR
    }

    void RenameAt(Reader r)
    {
        var f = Get(r.U32());
        var name = r.Str();
        var f2 = Get(r.U32());
        var name2 = r.Str();
        NotReadOnly();
        // Both names are validated, so neither end of the rename can leave the share.
        Move(Child(f.Path, name), Child(f2.Path, name2));
    }

    void Rename(Reader r)
    {
        var f = Get(r.U32());
        var f2 = Get(r.U32());
        var name = r.Str();
        NotReadOnly();
        // The share root cannot be renamed.
        if (names.Equals(f.Path, Root)) throw new P9Error(EACCES);
        var dst = Child(f2.Path, name);
        Move(f.Path, dst);
        f.Path = dst;
    }

    void Move(string src, string dst)
    {
        // Identical strings do nothing. Names differing only in case (equal under names on
        // Windows) go on as a real rename.
        if (names.Equals(src, dst) && src == dst) return;
        var dir = IsDir(src);
        if (!dir && !File.Exists(src)) throw new P9Error(ENOENT);
        // Moving a directory into itself or a descendant is refused; adding separators keeps /a
        // from matching /ab. E.g. src /a and dst /a/b give "/a/b/" starting with "/a/".
        if (dir && (dst + Path.DirectorySeparatorChar).StartsWith(src + Path.DirectorySeparatorChar, nameCase))
            throw new P9Error(EINVAL);
        var sameCase = names.Equals(src, dst); // 大小写不敏感卷：仅改大小写时目标"已存在"
        if (!sameCase)
        {
            // Follows rename(2) replacement rules: a directory replaces an empty directory, a file
            // onto a directory gives EISDIR, a directory onto a file gives ENOTDIR, and a file
            // replaces a file.
            if (IsDir(dst))
            {
                if (!dir) throw new P9Error(EISDIR);
                if (Directory.EnumerateFileSystemEntries(dst).Any()) throw new P9Error(ENOTEMPTY);
                Directory.Delete(dst);
            }
            else if (File.Exists(dst) && dir) throw new P9Error(ENOTDIR);
        }
        if (dir) Directory.Move(src, dst);
        else File.Move(src, dst, overwrite: !sameCase); // 仅改大小写时目标就是自己，不能覆盖
        // 挪动后把原路径及其下属的 fid 与 qid.path 一并改写过去
        foreach (var k in paths.Keys.Where(k => names.Equals(k, src) || k.StartsWith(src + Path.DirectorySeparatorChar, nameCase)).ToList())
        {
            var id = paths[k];
            paths.Remove(k);
            // E.g. src /r/a and dst /r/b turn key /r/a/x into /r/b/x with the same number, so the
            // guest keeps seeing the same qid.path.
            paths[dst + k[src.Length..]] = id;
        }
        foreach (var x in fids.Values)
        {
            if (!names.Equals(x.Path, src) && !x.Path.StartsWith(src + Path.DirectorySeparatorChar, nameCase)) continue;
            x.Path = dst + x.Path[src.Length..];
        }
    }

    void StatFs(Writer w)
    {
        // 取不到卷信息时报一个很大的固定值。
        ulong total = 1UL << 40, free = 1UL << 39;
        try
        {
            // Any failure to read the volume's figures leaves the fallback values in place.
            var drive = new DriveInfo(Root); // 共享文件夹所在的卷
            total = (ulong)drive.TotalSize;
            free = (ulong)drive.AvailableFreeSpace;
        }
        catch { }
        w.U32(0x01021997); // V9FS_MAGIC
        // Block size 4096, then total, free and available blocks. Free and available are both
        // reported as the space available to this process.
        w.U32(4096);
        w.U64(total / 4096);
        w.U64(free / 4096);
        w.U64(free / 4096);
        w.U64(1 << 20);   // files
        w.U64(1 << 19);   // free files
        // fsid is 0, and the maximum name length 255 matches the limit Child enforces.
        w.U64(0);
        w.U32(255);
    }

    void Fsync(Reader r)
    {
        var f = Get(r.U32());
        r.U32(); // datasync：我们做同样的事
        // Fids with no stream, such as directories or unopened files, succeed without doing
        // anything.
        f.Stream?.Flush(flushToDisk: true);
    }

    void GetLock(Reader r, Writer w)
    {
        // Only checks that the fid exists; no lock state is kept, so every query reports no
        // conflict.
        Get(r.U32());
        r.U8();   // type；其余字段原样回送
        var start = r.U64();
        var length = r.U64();
        var procId = r.U32();
        var clientId = r.Str();
        w.U8(2);  // F_UNLCK：没有冲突的锁
        w.U64(start);
        w.U64(length);
        w.U32(procId);
        w.Str(clientId);
    }

    // ------------------------------------------------------------------ 工具类型
    sealed class Fid(string path)
    {
        /// <summary>
        /// Path is rewritten by Walk, LCreate, Rename and Move. Stream exists only after Tlopen or
        /// Tlcreate on a file, and Entries only after a Treaddir.
        /// </summary>
        public string Path = path;
        public FileStream? Stream;
        public bool Append;
        public List<(string name, string path)>? Entries;
        /// <summary>
        /// Keeps Path, so LCreate can reuse the same Fid for the new file.
        /// </summary>
        public void Close() { Stream?.Dispose(); Stream = null; Entries = null; }
    }

    /// <summary>
    /// Carries the Linux errno that Handle sends back in Rlerror.
    /// </summary>
    sealed class P9Error(int errno) : Exception { public int Errno => errno; }

    sealed class Reader(byte[] data)
    {
        int pos;
        ReadOnlySpan<byte> Next(int n)
        {
            // Reading past the body becomes EINVAL and so an Rlerror. n < 0 catches a Twrite count
            // above int.MaxValue, which turns negative when cast.
            if (n < 0 || pos + n > data.Length) throw new P9Error(EINVAL);
            var s = new ReadOnlySpan<byte>(data, pos, n);
            pos += n;
            return s;
        }
        public byte U8() => Next(1)[0];
        public ushort U16() => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(Next(2));
        public uint U32() => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(Next(4));
        public ulong U64() => System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(Next(8));
        /// <summary>
        /// A u16 byte length followed by that many UTF-8 bytes.
        /// </summary>
        public string Str() => Encoding.UTF8.GetString(Next(U16()));
        public ReadOnlySpan<byte> Take(int n) => Next(n);
    }

    sealed class Writer
    {
        /// <summary>
        /// Starts at 256 bytes and grows by doubling, or to the exact size needed when that is
        /// larger.
        /// </summary>
        byte[] buf = new byte[256];
        int len;
        public int Length => len;
        public ReadOnlySpan<byte> Payload => buf.AsSpan(0, len);
        Span<byte> Grow(int n)
        {
            // E.g. with len 250 and 13 more bytes needed, the buffer grows to max(512, 263) = 512.
            if (len + n > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, len + n));
            var s = buf.AsSpan(len, n);
            len += n;
            return s;
        }
        public void Reset() => len = 0;
        /// <summary>
        /// Reserves four bytes for the size, which Finish fills in once the body is complete.
        /// </summary>
        public void Begin(byte type, ushort tag) { len = 0; Grow(4); U8(type); U16(tag); }
        public void U8(byte v) => Grow(1)[0] = v;
        public void U16(ushort v) => System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), v);
        public void U32(uint v) => System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), v);
        public void U64(ulong v) => System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(Grow(8), v);
        public void Str(string s)
        {
            var b = Encoding.UTF8.GetBytes(s);
            U16((ushort)b.Length);
            Bytes(b);
        }
        public void Bytes(ReadOnlySpan<byte> b) => b.CopyTo(Grow(b.Length));
        public ReadOnlyMemory<byte> Finish()
        {
            // The size field counts the whole message including itself, as 9P requires.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(buf, (uint)len);
            return buf.AsMemory(0, len);
        }
    }
}
