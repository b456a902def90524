namespace Eltatra.Core;

/// <summary>
/// Sends through the system proxy, and when a proxy is in use for the address and the connection
/// through it fails, sends the same request again without one: a dead proxy left behind by some
/// tool must not cut the app off.
/// </summary>
public sealed class DirectFallbackHandler : HttpMessageHandler
{
    readonly HttpMessageInvoker proxied = new(new SocketsHttpHandler { UseProxy = true });
    readonly HttpMessageInvoker direct = new(new SocketsHttpHandler { UseProxy = false });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (HttpClient.DefaultProxy.GetProxy(request.RequestUri!) is null) return await direct.SendAsync(request, ct);
        try { return await proxied.SendAsync(request, ct); }
        catch (HttpRequestException) { return await direct.SendAsync(request, ct); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { proxied.Dispose(); direct.Dispose(); }
        base.Dispose(disposing);
    }
}
