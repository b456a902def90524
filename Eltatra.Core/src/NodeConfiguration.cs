/*
 * Checks node settings read from JSON with snake_case names: a 32-byte base64 public key, a
 * host:port endpoint, a client CIDR address and a comma-separated DNS list. Family classifies
 * address text as IPv4 or IPv6, and the endpoint, address and DNS checks all reuse it. Validate
 * throws WorkspaceException at the first group that fails.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Eltatra.Core;

public sealed record NodeConfiguration([property: JsonPropertyName("name")] string Name,[property: JsonPropertyName("region")] string Region,[property: JsonPropertyName("endpoint")] string Endpoint,[property: JsonPropertyName("public_key")] string PublicKey,[property: JsonPropertyName("address")] string Address,[property: JsonPropertyName("dns")] string Dns,[property: JsonPropertyName("timezone")] string? Timezone = null)
{
    /// <summary>
    /// Checks only the dotted shape; IPAddress.TryParse and the round-trip comparison in Family
    /// enforce the value ranges.
    /// </summary>
    private static readonly Regex V4 = new(@"^\d{1,3}(\.\d{1,3}){3}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The decoded key must be exactly 32 bytes, must re-encode to the identical text (this rejects
    /// non-canonical base64 forms) and must not be all zero bytes.
    /// </summary>
    public static bool ValidPublicKey(string? text) { if (string.IsNullOrEmpty(text)) return false; byte[] d; try { d = Convert.FromBase64String(text); } catch (FormatException) { return false; } return d.Length == 32 && Convert.ToBase64String(d) == text && d.Any(b => b != 0); }
    public static AddressFamily? Family(string? text) { if (V4.IsMatch(text!) && IPAddress.TryParse(text, out var a) && a.AddressFamily == AddressFamily.InterNetwork && a.ToString() == text) return AddressFamily.InterNetwork; if (text!.Contains(':') && !text.Contains('%') && text.All(c => Uri.IsHexDigit(c) || c is '.' or ':') && IPAddress.TryParse(text, out var b) && b.AddressFamily == AddressFamily.InterNetworkV6) return AddressFamily.InterNetworkV6; return null; }
    /// <summary>
    /// Splits at the last colon, so "[::1]:443" gives host "[::1]" and port 443. Only a bracketed
    /// host may be IPv6; an unbracketed host containing ':' is rejected, and other hosts must be a
    /// DNS name or IPv4 address.
    /// </summary>
    private static bool ValidEndpoint(string e) { if (e.Length == 0 || e.Any(char.IsWhiteSpace)) return false; int i = e.LastIndexOf(':'); if (i <= 0) return false; string h = e[..i], p = e[(i + 1)..]; if (p.Length == 0 || p.Length > 5 || !p.All(char.IsAsciiDigit) || !int.TryParse(p, out int port) || port < 1 || port > 65535) return false; if (h.StartsWith('[') && h.EndsWith(']')) return Family(h[1..^1]) == AddressFamily.InterNetworkV6; if (h.IndexOfAny(new[] { ':', '/', '@', '?', '#', '[', ']', '\\' }) >= 0) return false; return Uri.CheckHostName(h) is UriHostNameType.Dns or UriHostNameType.IPv4; }
    public void Validate() { if (string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(Region) || !ValidPublicKey(PublicKey) || !ValidEndpoint(Endpoint)) throw new WorkspaceException("节点名称、公钥或连接地址无效。"); var p = Address.Split('/'); int n; if (p.Length != 2 || Family(p[0]) is not { } family || !p[1].All(char.IsAsciiDigit) || p[1].Length is 0 or > 3 || !int.TryParse(p[1], out n) || n < 0 || n > (family == AddressFamily.InterNetwork ? 32 : 128)) throw new WorkspaceException("节点返回的客户机地址不是有效 CIDR。"); var parts = Dns.Split(','); if (parts.Length is 0 or > 4 || !parts.All(x => Family(x) is not null)) throw new WorkspaceException("节点 DNS 必须为有效 IP 地址。"); }
}
/// <summary>
/// Node is nullable, so a caller must check it before calling Validate on it.
/// </summary>
public sealed record NodeConfigurationResponse([property: JsonPropertyName("ok")] bool Ok,[property: JsonPropertyName("node")] NodeConfiguration? Node,[property: JsonPropertyName("code")] string? Code,[property: JsonPropertyName("message")] string? Message);
