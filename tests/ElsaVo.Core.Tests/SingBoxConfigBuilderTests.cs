/*
 * Checks the JSON that SingBoxConfigBuilder.Build returns by parsing it with JsonNode and reading
 * single fields. It covers a VLESS Reality node with a blocklist, a Hysteria2 node given by IP
 * with no server name, and a protocol the builder must refuse. RealityNode is shared with the
 * manager tests, which start sing-box from the same node.
 */
using System.Text.Json.Nodes;
using ElsaVo.Core.Config;
using ElsaVo.Core.Models;

namespace ElsaVo.Core.Tests;

public class SingBoxConfigBuilderTests
{
    /// <summary>
    /// Returns a new instance on each call, so a test may change a field, as
    /// Build_UnknownProtocol_Throws does with Protocol, without affecting other tests.
    /// </summary>
    internal static ServerConfig RealityNode() => new()
    {
        Id = 1, Name = "HK", Address = "hk.example.net", Port = 443, Protocol = "vless",
        Uuid = "0b6f1c1e-1111-4222-8333-944455556666", Flow = "xtls-rprx-vision", Security = "reality",
        PublicKey = "pubkey123", ShortId = "ab12", ServerName = "www.example.com",
    };

    [Fact]
    public void Build_VlessRealityWithBlocklist_GivesTunProxyRouteAndRejectRule()
    {
        var json = JsonNode.Parse(SingBoxConfigBuilder.Build(RealityNode(), NetworkMode.Global, ["ads.example", "tracker.example"]))!;

        var tun = json["inbounds"]![0]!;
        Assert.Equal("tun", (string?)tun["type"]);
        Assert.Equal("ElsaVo", (string?)tun["interface_name"]);

        var proxy = json["outbounds"]!.AsArray().Single(o => (string?)o!["tag"] == "proxy")!;
        Assert.Equal("vless", (string?)proxy["type"]);
        Assert.Equal("hk.example.net", (string?)proxy["server"]);
        Assert.Equal(443, (int)proxy["server_port"]!);
        Assert.Equal("0b6f1c1e-1111-4222-8333-944455556666", (string?)proxy["uuid"]);
        Assert.Equal("pubkey123", (string?)proxy["tls"]!["reality"]!["public_key"]);

        var route = json["route"]!;
        Assert.Equal("proxy", (string?)route["final"]);
        var rules = route["rules"]!.AsArray();
        // Some rule must send the node's own host, hk.example.net, to the direct outbound;
        // Contains passes if any one rule matches both conditions.
        Assert.Contains(rules, r => (string?)r!["outbound"] == "direct"
            && r["domain"]?.AsArray().Any(d => (string?)d == "hk.example.net") == true);
        // Single requires exactly one rule that carries domain_suffix, which is the blocklist
        // rule; its entries must keep the order of the list passed to Build.
        var reject = rules.Single(r => r!["domain_suffix"] != null)!;
        Assert.Equal("reject", (string?)reject["action"]);
        Assert.Equal(["ads.example", "tracker.example"], reject["domain_suffix"]!.AsArray().Select(d => (string)d!));
    }

    [Fact]
    public void Build_Hysteria2NodeByIpWithoutServerName_StillHasTls()
    {
        var node = new ServerConfig { Address = "203.0.113.7", Port = 8443, Protocol = "hysteria2", Password = "pw" };
        // Reads outbounds[0] directly, so this test expects the proxy outbound to come first for
        // this node.
        var proxy = JsonNode.Parse(SingBoxConfigBuilder.Build(node, NetworkMode.Global))!["outbounds"]![0]!;

        Assert.True((bool)proxy["tls"]!["enabled"]!);
    }

    [Fact]
    public void Build_UnknownProtocol_Throws()
    {
        var node = RealityNode();
        node.Protocol = "shadowsocks";
        // A shadowsocks node is expected to be refused with ArgumentException rather than produce
        // a config.
        Assert.Throws<ArgumentException>(() => SingBoxConfigBuilder.Build(node, NetworkMode.Global));
    }
}
