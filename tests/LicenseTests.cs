/*
 * Tests for the licence service, using an in-memory credential store and a handler that records
 * requests. A blank code sends nothing, a refusal shows the server's own message, a token that
 * fails verification is never stored or used, a stored bad token is dropped when the service runs,
 * and connection errors and node refusals come back as a message or an exception.
 */
using System.Net;
using System.Text;
using Eltatra.Core;

namespace Eltatra.Tests;

public class LicenseTests
{
    /// <summary>The desktop's public key: no token of the test's can pass it.</summary>
    const string ProductKey = "-QdZ9cavdaePuSfN8CiYIVorYoS1rqlBeDdCGxjRJg7";
    const string Refusal = """{"ok":false,"code":"no_seats","message":"激活码已用完。"}""";

    /// <summary>
    /// Keeps credentials in a dictionary keyed by account, so a test can seed a stored token and
    /// inspect what the service wrote or deleted.
    /// </summary>
    sealed class MemoryStore : ICredentialStore
    {
        public readonly Dictionary<string, string> Values = [];
        public Task<string?> ReadAsync(string account) => Task.FromResult(Values.GetValueOrDefault(account));
        public Task WriteAsync(string account, string value) { Values[account] = value; return Task.CompletedTask; }
        public Task DeleteAsync(string account) { Values.Remove(account); return Task.CompletedTask; }
    }

    /// <summary>
    /// Every HTTP request goes to answer. The base address has no trailing slash, and endpoint
    /// names such as activate are added as path segments.
    /// </summary>
    static (LicenseService, Handler, MemoryStore) Service(Func<HttpRequestMessage, HttpResponseMessage> answer, MemoryStore? store = null)
    {
        var handler = new Handler(answer);
        store ??= new MemoryStore();
        return (new LicenseService(store, "1.0.0", handler, ProductKey, "https://licence.example/api"), handler, store);
    }

    [Fact]
    public async Task AnEmptyCodeSendsNothing()
    {
        var (license, handler, _) = Service(_ => Support.Json(Refusal));
        // A code of only spaces counts as empty, so a message is shown and no request goes out.
        license.ActivationCode = "  ";
        await license.ActivateAsync();
        Assert.NotNull(license.Message);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task ARefusalShowsTheServersMessageAndStoresNoToken()
    {
        var (license, handler, store) = Service(_ => Support.Json(Refusal, HttpStatusCode.Forbidden));
        license.ActivationCode = "ABCD-1234";
        await license.ActivateAsync();
        Assert.Equal("激活码已用完。", license.Message);
        // Exactly one request is made, to the activate endpoint, and its JSON body carries the
        // code as typed.
        Assert.Equal("https://licence.example/api/activate", handler.Requests.Single().RequestUri!.ToString());
        Assert.Contains("\"code\":\"ABCD-1234\"", handler.Bodies.Single());
        Assert.False(store.Values.ContainsKey("license-token"));
        // The code stays in place after a refusal, and the service is neither busy nor able to
        // start.
        Assert.Equal("ABCD-1234", license.ActivationCode);
        Assert.False(license.CanStart || license.Busy);
    }

    [Fact]
    public async Task ATokenThatDoesNotVerifyIsRefused()
    {
        // The payload is signed with a fresh key of the test's own, so its signature cannot match
        // ProductKey.
        var (key, _) = Support.NewKey();
        var payload = Encoding.UTF8.GetBytes("""{"exp":4102444800,"exp_license":4102444800,"node":null}""");
        var forged = Support.B64(payload) + "." + Support.B64(Support.Sign(key, payload));
        // There are three kinds of bad token: a well-formed forgery, a string with no dot, and a
        // short two-part string.
        foreach (var token in new[] { forged, "not-a-token", "e30.e30" })
            Assert.Throws<WorkspaceException>(() => LicenseVerifier.Verify(token, ProductKey));
        // Even when the server answers ok with the forged token, activation verifies it first and
        // keeps neither the token nor claims.
        var (license, _, store) = Service(_ => Support.Json($$"""{"ok":true,"token":"{{forged}}"}"""));
        license.ActivationCode = "ABCD-1234";
        await license.ActivateAsync();
        Assert.NotNull(license.Message);
        Assert.Null(license.Claims);
        Assert.False(store.Values.ContainsKey("license-token") || license.CanStart);
    }

    [Fact]
    public async Task AStoredTokenThatDoesNotVerifyIsDroppedAndRunEndsWhenCancelled()
    {
        var store = new MemoryStore { Values = { ["license-token"] = "e30.e30" } };
        var (license, handler, _) = Service(_ => Support.Json(Refusal), store);
        using var stop = new CancellationTokenSource();
        // RunAsync is started and cancelled at once. The stored token still fails verification and
        // is removed, and no request reaches the server.
        var run = license.RunAsync(stop.Token);
        stop.Cancel();
        await run;
        Assert.NotNull(license.Message);
        Assert.Empty(store.Values);
        Assert.Empty(handler.Requests);
        Assert.False(license.CanStart);
    }

    [Fact]
    public async Task ConnectionFailuresAndNodeRefusalsAreReported()
    {
        var store = new MemoryStore { Values = { ["license-token"] = "t.s" } };
        // The handler throws as an unreachable server would, and RefreshAsync turns this into a
        // message instead of throwing.
        var (offline, _, _) = Service(_ => throw new HttpRequestException("down"), store);
        await offline.RefreshAsync();
        Assert.Contains("无法连接", offline.Message);

        var (license, handler, _) = Service(_ => Support.Json("""{"ok":false,"message":"没有可用节点。"}"""), store);
        // Node requests throw instead, carrying the server's message unchanged, and send the
        // guest's public key in the body.
        var e = await Assert.ThrowsAsync<WorkspaceException>(() => license.FetchNodeConfigurationAsync("guest-key"));
        Assert.Equal("没有可用节点。", e.Message);
        Assert.Contains("\"public_key\":\"guest-key\"", handler.Bodies.Single());
    }
}
