using System.ComponentModel;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Eltatra.Core;

/// <summary>
/// Where the licence token and the device id are kept; the desktop hands in a DPAPI store.
/// Account names are letters, digits and '-'.
/// </summary>
public interface ICredentialStore
{
    Task<string?> ReadAsync(string account);
    Task WriteAsync(string account, string value);
    Task DeleteAsync(string account);
}

/// <summary>
/// The licence card: activation, refresh and release of this device against the licence service,
/// and the network node that the licence assigns. Starting the workbench is gated on CanStart.
/// </summary>
public sealed class LicenseService(ICredentialStore store, string version, HttpMessageHandler? handler, string publicKey, string serviceUrl) : INotifyPropertyChanged
{
    const string TokenAccount = "license-token", DeviceAccount = "device-id";
    const string Offline = "无法连接授权服务器，请检查网络后重试。";
    static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(4);
    readonly HttpClient http = new(handler ?? new DirectFallbackHandler()) { Timeout = TimeSpan.FromSeconds(30) };

    public event PropertyChangedEventHandler? PropertyChanged;
    public string ActivationCode { get; set; } = "";
    public LicenseClaims? Claims { get; private set; }
    public bool Busy { get; private set; }
    public string? Message { get; private set; }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public bool CanStart => Claims is { } c && Now < c.Exp && Now < c.ExpLicense;
    public string Status => Claims switch
    {
        null => "尚未激活：请输入激活码。",
        { } c when Now >= c.ExpLicense => "许可已到期，续费后点「刷新授权」。",
        { } c when Now >= c.Exp => "离线有效期已过，请联网后点「刷新授权」。",
        _ => "已激活",
    };

    sealed record Reply(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message);

    /// <summary>Loads the stored token, then refreshes now and every few hours until cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            try
            {
                if (await store.ReadAsync(TokenAccount) is { } token) Claims = LicenseVerifier.Verify(token, publicKey);
            }
            catch (WorkspaceException e)
            {
                // A token that no longer verifies is dropped, so the card asks for activation again.
                await store.DeleteAsync(TokenAccount);
                Message = e.Message;
            }
            Changed();
            while (true)
            {
                await RefreshAsync();
                await Task.Delay(RefreshEvery, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    public Task ActivateAsync() => RequestAsync(async () =>
    {
        var code = ActivationCode.Trim();
        if (code.Length == 0) { Message = "请输入激活码。"; return; }
        var reply = await PostAsync<Reply>("activate", new { code, device = await DeviceAsync(), version });
        if (await AcceptAsync(reply)) ActivationCode = "";
    });

    /// <summary>Without a stored token there is nothing to refresh, and nothing is sent.</summary>
    public Task RefreshAsync() => RequestAsync(async () =>
    {
        if (await store.ReadAsync(TokenAccount) is not { } token) return;
        await AcceptAsync(await PostAsync<Reply>("refresh", new { token, device = await DeviceAsync(), version }));
    });

    public Task DeactivateAsync() => RequestAsync(async () =>
    {
        if (await store.ReadAsync(TokenAccount) is not { } token) return;
        var reply = await PostAsync<Reply>("deactivate", new { token, device = await DeviceAsync() });
        if (!reply.Ok) { Message = reply.Message ?? "授权服务器拒绝了解绑。"; return; }
        await store.DeleteAsync(TokenAccount);
        Claims = null;
        Message = null;
    });

    public async Task<NodeConfiguration> FetchNodeConfigurationAsync(string key)
    {
        var token = await store.ReadAsync(TokenAccount) ?? throw new WorkspaceException("尚未激活，无法分配网络节点。");
        NodeConfigurationResponse reply;
        try { reply = await PostAsync<NodeConfigurationResponse>("node", new { token, public_key = key }); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { throw new WorkspaceException(Offline); }
        if (!reply.Ok || reply.Node is null) throw new WorkspaceException(reply.Message ?? "授权服务器没有分配网络节点。");
        reply.Node.Validate();
        return reply.Node;
    }

    /// <summary>
    /// A token is stored only after it verifies; a refusal keeps the current claims, which stay
    /// good until their offline validity ends.
    /// </summary>
    async Task<bool> AcceptAsync(Reply reply)
    {
        if (!reply.Ok || reply.Token is null) { Message = reply.Message ?? "授权服务器拒绝了请求。"; return false; }
        Claims = LicenseVerifier.Verify(reply.Token, publicKey);
        await store.WriteAsync(TokenAccount, reply.Token);
        Message = null;
        return true;
    }

    async Task RequestAsync(Func<Task> request)
    {
        Busy = true;
        Changed();
        try { await request(); }
        catch (WorkspaceException e) { Message = e.Message; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { Message = Offline; }
        finally { Busy = false; Changed(); }
    }

    async Task<T> PostAsync<T>(string path, object body)
    {
        using var response = await http.PostAsJsonAsync(serviceUrl.TrimEnd('/') + "/" + path, body);
        // Refusals come with an error status and a JSON body; only a body that is not a reply at
        // all counts as a failure of the service.
        try { return await response.Content.ReadFromJsonAsync<T>() ?? throw new JsonException(); }
        catch (JsonException) { throw new WorkspaceException("授权服务器应答无效（HTTP " + (int)response.StatusCode + "），请稍后再试。"); }
    }

    /// <summary>A random id made once and kept in the store, so the service counts this device once.</summary>
    async Task<string> DeviceAsync()
    {
        if (await store.ReadAsync(DeviceAccount) is { } device) return device;
        device = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        await store.WriteAsync(DeviceAccount, device);
        return device;
    }

    void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
