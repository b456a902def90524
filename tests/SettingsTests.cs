/*
 * Tests for the validation rules of node configurations, network profiles and virtual machine
 * settings, where each bad value is refused with a WorkspaceException. Node is a known-good node
 * shared with the bridge tests. Each theory case changes one field of it, so only that field can
 * cause the refusal.
 */
using Eltatra.Core;

namespace Eltatra.Tests;

public class SettingsTests
{
    /// <summary>
    /// A 32-byte key built from the bytes 1 through 32, written in standard padded base64 of 44
    /// characters.
    /// </summary>
    static readonly string Key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
    internal static readonly NodeConfiguration Node = new("东京一号", "日本", "vpn.example.org:51820", Key, "10.7.0.2/32", "1.1.1.1,2606:4700::1111");

    [Fact]
    public void NodeConfigurationAcceptsAGoodNodeAndBracketedIPv6()
    {
        Node.Validate();
        (Node with { Endpoint = "[2001:db8::1]:51820", Address = "fd00::2/128" }).Validate();
    }

    /// <summary>
    /// The DNS cases are refused for a host name among the addresses and for a list of five
    /// servers.
    /// </summary>
    [Theory]
    [InlineData("key", "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")] // all zero
    [InlineData("key", "AQIDBAUGBwgJCgsMDQ4PEBESExQVFhcYGRobHB0eHyA")] // unpadded
    [InlineData("endpoint", "vpn.example.org")]
    [InlineData("endpoint", "2001:db8::1:51820")] // IPv6 without brackets
    [InlineData("endpoint", "vpn.example.org:65536")]
    [InlineData("endpoint", "user@vpn.example.org:51820")]
    [InlineData("address", "10.7.0.2/33")]
    [InlineData("address", "10.7.0.2")]
    [InlineData("address", "10.7.0.256/32")]
    [InlineData("dns", "1.1.1.1,dns.example")]
    [InlineData("dns", "1.1.1.1,1.0.0.1,8.8.8.8,8.8.4.4,9.9.9.9")]
    public void NodeConfigurationRefusesEachKindOfBadValue(string field, string value)
    {
        var node = field switch
        {
            "key" => Node with { PublicKey = value },
            "endpoint" => Node with { Endpoint = value },
            "address" => Node with { Address = value },
            _ => Node with { Dns = value },
        };
        Assert.Throws<WorkspaceException>(node.Validate);
    }

    /// <summary>
    /// Builds a single_isp WireGuard exit on port 51820 whose credential is derived from id, so two
    /// hops built with the same id are duplicates.
    /// </summary>
    static ExitNode Hop(string id, string country = "JP", string host = "exit.example.org") =>
        new(id, ExitKind.single_isp, country, TunnelProtocol.wireguard, host, 51820, "cred-" + id);

    [Fact]
    public void NetworkProfileRules()
    {
        new NetworkProfile("r1", NetworkMode.direct).Validate();
        new NetworkProfile("r1", NetworkMode.two_hop, [Hop("a"), Hop("b", "US")]).Validate();
        // These are refused: a hop in direct mode, a repeated hop id, two_hop with no hops, a
        // lowercase country code, a host with a path, and an empty profile id.
        foreach (var bad in new[]
        {
            new NetworkProfile("r1", NetworkMode.direct, [Hop("a")]),
            new NetworkProfile("r1", NetworkMode.two_hop, [Hop("a"), Hop("a")]),
            new NetworkProfile("r1", NetworkMode.two_hop, []),
            new NetworkProfile("r1", NetworkMode.two_hop, [Hop("a", "jp")]),
            new NetworkProfile("r1", NetworkMode.two_hop, [Hop("a", host: "exit.example.org/x")]),
            new NetworkProfile("", NetworkMode.direct),
        })
            Assert.Throws<WorkspaceException>(bad.Validate);
    }

    [Fact]
    public void RecommendedSettingsFitTheHostAndValidateKeepsBounds()
    {
        const ulong GiB = 1UL << 30;
        // A host with 8 CPUs and 16 GiB gets 4 CPUs, 8 GiB and a 40 GiB disk, while 2 CPUs and 3
        // GiB gets 1 CPU and 2 GiB.
        var big = VmSettings.Recommended(8, 16 * GiB);
        Assert.Equal((4, 8, 40), (big.Cpus, big.MemoryGiB, big.DiskGiB));
        var small = VmSettings.Recommended(2, 3 * GiB);
        Assert.Equal((1, 2), (small.Cpus, small.MemoryGiB));
        big.Validate(8, 16 * GiB);
        // Against the same host, the recommended 4/8/40 passes but each of these is refused: all 8
        // CPUs, 9 GiB, 1 GiB, disks of 19 or 513 GiB, and an accelerator named xen.
        Assert.Throws<WorkspaceException>(() => (big with { Cpus = 8 }).Validate(8, 16 * GiB));
        Assert.Throws<WorkspaceException>(() => (big with { MemoryGiB = 9 }).Validate(8, 16 * GiB));
        Assert.Throws<WorkspaceException>(() => (big with { MemoryGiB = 1 }).Validate(8, 16 * GiB));
        Assert.Throws<WorkspaceException>(() => (big with { DiskGiB = 19 }).Validate(8, 16 * GiB));
        Assert.Throws<WorkspaceException>(() => (big with { DiskGiB = 513 }).Validate(8, 16 * GiB));
        Assert.Throws<WorkspaceException>(() => (big with { Accelerator = "xen" }).Validate(8, 16 * GiB));
    }
}
