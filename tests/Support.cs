using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace Eltatra.Tests;

static class Support
{
    /// <summary>Outside the tests' temp folder, as an unpacked program is (UpdateInstaller.Blocker).</summary>
    public static readonly string Outside = Path.GetTempPath();

    /// <summary>
    /// AppState lives under the user's data folder, and the program treats a folder under the temp
    /// path as an unextracted zip: tests keep both in a temp folder of their own.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Outside, "eltatra-tests-" + Guid.NewGuid().ToString("N")[..8])).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());
    }

    public static string Temp()
    {
        var dir = Path.Combine(Path.GetTempPath(), "eltatra-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A key pair of the test's own: (private key, base64url public key).</summary>
    public static (byte[] Private, string Public) NewKey()
    {
        var sk = new byte[Ed25519.SecretKeySize];
        Ed25519.GeneratePrivateKey(new SecureRandom(), sk);
        var pk = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(sk, 0, pk, 0);
        return (sk, B64(pk));
    }

    public static byte[] Sign(byte[] sk, byte[] payload)
    {
        var sig = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(sk, 0, payload, 0, payload.Length, sig, 0);
        return sig;
    }

    /// <summary>The signed envelope of the update and template feeds.</summary>
    public static byte[] Envelope(byte[] sk, string payloadJson)
    {
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        return Encoding.UTF8.GetBytes($"{{\"payload\":\"{B64(payload)}\",\"sig\":\"{B64(Sign(sk, payload))}\"}}");
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>Answers every request with the test's function and keeps what was sent.</summary>
sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];
    public List<string> Bodies { get; } = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        Bodies.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct));
        return answer(request);
    }
}
