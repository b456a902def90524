/*
 * Describes a network profile as a mode, up to two exit nodes and a failure policy, and checks its
 * shape before use. Validate checks the schema version and revision first, returns early for
 * direct mode (which must have no hops), and then checks the hop count, that hop Ids are unique,
 * and each hop's fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eltatra.Core;

public enum NetworkMode { direct, two_hop }
public enum ExitKind { single_isp, residential_static }
public enum NetworkFailurePolicy { block, direct }
public enum TunnelProtocol { wireguard }
public sealed record ExitNode(string Id, ExitKind Kind, string CountryCode, TunnelProtocol Transport, string Host, int Port, string CredentialReference);
public sealed record NetworkProfile(string Revision, NetworkMode Mode, IReadOnlyList<ExitNode>? Hops = null, NetworkFailurePolicy FailurePolicy = NetworkFailurePolicy.block, int SchemaVersion = 1)
{
    /// <summary>
    /// A null Hops argument becomes an empty array, so Validate can count hops without null checks.
    /// </summary>
    public IReadOnlyList<ExitNode> Hops { get; init; } = Hops ?? Array.Empty<ExitNode>();
    public void Validate()
    {
        if (SchemaVersion != 1 || string.IsNullOrEmpty(Revision)) throw new WorkspaceException("不支持的网络配置版本。");
        if (Mode == NetworkMode.direct) { if (Hops.Count != 0) throw new WorkspaceException("直连配置不能包含出口节点。"); return; }
        // Duplicate Ids are caught by comparing the distinct count: Ids "a","a" give 1, not 2, so
        // the profile is rejected.
        if (Hops.Count < 1 || Hops.Count > 2 || Hops.Select(h => h.Id).Distinct().Count() != Hops.Count) throw new WorkspaceException("受管理网络需要一至两个不同的出口节点。");
        foreach (var h in Hops)
        {
            // CountryCode must be exactly two ASCII capital letters ("us" fails), and Host may not
            // contain whitespace, '/' or '@'.
            if (string.IsNullOrEmpty(h.Id) || string.IsNullOrEmpty(h.CredentialReference) || h.CountryCode.Length != 2 || !h.CountryCode.All(c => c is >= 'A' and <= 'Z') || string.IsNullOrEmpty(h.Host) || h.Host.Any(char.IsWhiteSpace) || h.Host.Contains('/') || h.Host.Contains('@') || h.Port < 1 || h.Port > 65535) throw new WorkspaceException("出口节点配置不完整或格式错误。");
        }
    }
}
