using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Eltatra.Core;

/// <summary>
/// Speaks QMP over a Unix socket. Only one command is in flight at a time, and its reply is matched
/// to it by the id the command carries.
/// </summary>
public sealed class QmpClient : IAsyncDisposable
{
    readonly Socket socket;
    readonly StreamReader reader;
    readonly Stream stream;
    readonly Task loop;
    readonly SemaphoreSlim gate = new(1, 1);
    readonly TaskCompletionSource greeting =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    TaskCompletionSource<JsonObject>? pending;
    long lastId;
    public event Action<string>? Event;
    public event Action? Closed;

    QmpClient(Socket socket)
    {
        this.socket = socket;
        // The socket is not owned by the stream. DisposeAsync shuts it down and disposes it
        // itself.
        stream = new NetworkStream(socket, ownsSocket: false);
        reader = new StreamReader(stream, new UTF8Encoding(false));
        loop = Task.Run(ReadLoop);
    }

    public static async Task<QmpClient> ConnectAsync(string path, TimeSpan timeout, CancellationToken ct = default)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        // The emulator may not have created the socket yet, so connect and handshake failures
        // retry every 200 ms until the deadline. After that, or on cancellation, the error is
        // rethrown.
        while (true)
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            try
            {
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), ct);
                var client = new QmpClient(socket);
                await client.ExecuteAsync("qmp_capabilities", ct: ct);
                return client;
            }
            catch when (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                socket.Dispose();
                await Task.Delay(200, ct);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
    }

    async Task ReadLoop()
    {
        try
        {
            while (true)
            {
                string? line = await reader.ReadLineAsync();
                if (line is null) break;
                // Lines that are not JSON objects are skipped. Events go to Event, the greeting
                // unblocks commands, and a return or error completes the current command when it
                // carries that command's id; a late reply to an abandoned command is dropped.
                if (JsonNode.Parse(line) is not JsonObject message) continue;
                string? evt = message["event"]?.GetValue<string>();
                if (evt is not null) Event?.Invoke(evt);
                else if (message.ContainsKey("QMP")) greeting.TrySetResult();
                else if ((message.ContainsKey("return") || message.ContainsKey("error")) && pending is { } current
                         && message["id"]?.GetValue<long>() == (long?)current.Task.AsyncState)
                    current.TrySetResult(message);
            }
        }
        catch (Exception) { }
        finally
        {
            // Fails any waiting command and the greeting wait so callers do not hang once the
            // channel closes.
            pending?.TrySetException(new WorkspaceException("虚拟机控制通道已断开。"));
            greeting.TrySetException(new WorkspaceException("虚拟机控制通道已断开。"));
            Closed?.Invoke();
        }
    }

    public async Task<JsonNode?> ExecuteAsync(string command, JsonObject? arguments = null, CancellationToken ct = default)
    {
        // Commands must wait for the greeting. It has 10 s to arrive and the reply then has 15 s.
        await greeting.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
        // The gate keeps a single pending slot valid. Without it, two replies could be handed to
        // the wrong callers.
        await gate.WaitAsync(ct);
        try
        {
            long id = ++lastId;
            pending = new TaskCompletionSource<JsonObject>(id, TaskCreationOptions.RunContinuationsAsynchronously);
            var request = new JsonObject { ["execute"] = command, ["id"] = id };
            if (arguments is not null) request["arguments"] = arguments;
            byte[] frame = Encoding.UTF8.GetBytes(request.ToJsonString() + "\n");
            await stream.WriteAsync(frame, ct);
            JsonObject response = await pending.Task.WaitAsync(TimeSpan.FromSeconds(15), ct);
            if (response["error"] is JsonObject error)
                throw new WorkspaceException("虚拟机控制命令失败：" + (error["desc"]?.GetValue<string>() ?? command));
            return response["return"];
        }
        finally
        {
            // Clearing pending before release means a late reply finds no waiter; one that comes
            // after the next command is sent has the wrong id and is dropped too.
            pending = null;
            gate.Release();
        }
    }

    public async Task<string> QueryStatusAsync(CancellationToken ct = default)
    {
        JsonNode? result = await ExecuteAsync("query-status", ct: ct);
        return result?["status"]?.GetValue<string>() ?? "unknown";
    }

    public async ValueTask DisposeAsync()
    {
        // Shutdown ends ReadLineAsync with null, which lets the read loop finish. The wait is
        // capped at 2 s.
        try { socket.Shutdown(SocketShutdown.Both); } catch { }
        socket.Dispose();
        try { await loop.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
    }
}
