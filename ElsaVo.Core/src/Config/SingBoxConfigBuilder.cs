/*
 * Turns a ServerConfig, a NetworkMode and an optional list of blocked hosts into an indented
 * sing-box JSON config string. Build is the entry point. It may first downgrade BypassChina to
 * Global, then builds one TUN inbound, proxy/direct/block outbounds, route rules and DNS settings,
 * each in its own helper. The outbound tags "proxy" and "direct" and the DNS server tag "local"
 * are looked up by name across helpers, so renaming one means updating every use. The static
 * RuleSetDir is read on each Build and must point at both .srs files for BypassChina to stay in
 * effect.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net;
using ElsaVo.Core.Models;

namespace ElsaVo.Core.Config;

/// <summary>生成 sing-box JSON 配置。</summary>
public static class SingBoxConfigBuilder
{
    /// <summary>
    /// DnsLocal is queried over UDP port 53 through the direct outbound, and DnsRemote over HTTPS
    /// through the proxy outbound (see BuildDns).
    /// </summary>
    private const string DnsLocal = "223.5.5.5";
    private const string DnsRemote = "8.8.8.8";

    /// <summary>本地 rule-set .srs 文件所在目录。</summary>
    public static string? RuleSetDir { get; set; }

    /// <summary>返回本地 .srs 文件路径；如果目录未设置或文件不存在则返回 null。</summary>
    private static string? LocalRuleSetPath(string fileName)
    {
        // A null or empty directory returns null without touching the file system.
        if (string.IsNullOrEmpty(RuleSetDir)) return null;
        var fullPath = Path.Combine(RuleSetDir, fileName);
        return File.Exists(fullPath) ? fullPath : null;
    }

    /// <summary>rule-set 文件是否都在本地。</summary>
    private static bool HasLocalRuleSets =>
        LocalRuleSetPath("geoip-cn.srs") is not null &&
        LocalRuleSetPath("geosite-cn.srs") is not null;

    /// <summary>
    /// A null or empty blockedHosts adds no reject rules. An unsupported protocol makes
    /// BuildProxyOutbound throw ArgumentException, so no partial JSON is returned.
    /// </summary>
    public static string Build(ServerConfig server, NetworkMode mode, IReadOnlyList<string>? blockedHosts = null)
    {
        // 绕过中国模式下 rule-set 不完整时降级为全局模式
        if (mode == NetworkMode.BypassChina && !HasLocalRuleSets)
        {
            // Example: BypassChina with RuleSetDir unset or geosite-cn.srs missing becomes Global,
            // so route and DNS get no rule_set or China rules. Doing this before BuildRoute and
            // BuildDns keeps both sections on the same mode.
            mode = NetworkMode.Global;
        }

        // The JSON keys are written in this insertion order.
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "info", ["timestamp"] = true },
            ["inbounds"] = new JsonArray { BuildTunInbound() },
            ["outbounds"] = BuildOutbounds(server),
            ["route"] = BuildRoute(server, mode, blockedHosts),
            ["dns"] = BuildDns(server, mode, blockedHosts),
        };

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static JsonObject BuildTunInbound() => new()
    {
        ["type"] = "tun",
        ["tag"] = "tun-in",
        ["interface_name"] = "ElsaVo",
        ["address"] = new JsonArray { "10.202.173.1/30" },
        ["mtu"] = 1500,
        ["auto_route"] = true,
        ["strict_route"] = false,
        ["stack"] = "gvisor",
    };

    /// <summary>
    /// The proxy outbound is first and always tagged "proxy", whatever the protocol. That is the
    /// tag route "final" and the DNS "remote-doh" detour point to.
    /// </summary>
    private static JsonArray BuildOutbounds(ServerConfig server) => new()
    {
        BuildProxyOutbound(server),
        new JsonObject
        {
            ["type"] = "direct",
            ["tag"] = "direct",
            // 防止 IPv6 路由环路
            ["domain_resolver"] = new JsonObject { ["server"] = "local", ["strategy"] = "ipv4_only" },
        },
        new JsonObject { ["type"] = "block", ["tag"] = "block" },
    };

    /// <summary>
    /// The protocol is matched case-insensitively, and "hy2" is an alias. For example, "VLESS"
    /// selects the VLESS builder.
    /// </summary>
    private static JsonObject BuildProxyOutbound(ServerConfig server) => server.Protocol.ToLowerInvariant() switch
    {
        "vless" => BuildVlessOutbound(server),
        "trojan" => BuildTrojanOutbound(server),
        "hysteria2" or "hy2" => BuildHysteria2Outbound(server),
        "tuic" => BuildTuicOutbound(server),
        _ => throw new ArgumentException($"不支持的协议: {server.Protocol}（仅支持 VLESS/Trojan/Hysteria2/TUIC）"),
    };

    private static JsonObject BuildVlessOutbound(ServerConfig server)
    {
        var outbound = new JsonObject
        {
            ["type"] = "vless",
            ["tag"] = "proxy",
            ["server"] = server.Address,
            ["server_port"] = server.Port,
            ["uuid"] = server.Uuid,
        };

        // vision 流控使用 xudp 封包
        if (server.Flow.Contains("vision"))
        {
            // Any Flow containing "vision" also gets xudp packet encoding, in addition to the flow
            // key written below.
            outbound["packet_encoding"] = "xudp";
        }

        if (!string.IsNullOrEmpty(server.Flow))
        {
            outbound["flow"] = server.Flow;
        }

        // Any non-empty Security value turns on TLS. Only "reality", in any case, adds the reality
        // block.
        if (!string.IsNullOrEmpty(server.Security))
        {
            var tls = new JsonObject { ["enabled"] = true };
            if (!string.IsNullOrEmpty(server.ServerName))
            {
                tls["server_name"] = server.ServerName;
            }

            if (server.Security.Equals("reality", StringComparison.OrdinalIgnoreCase))
            {
                var reality = new JsonObject
                {
                    ["enabled"] = true,
                    ["public_key"] = server.PublicKey,
                };
                if (!string.IsNullOrEmpty(server.ShortId))
                {
                    reality["short_id"] = server.ShortId;
                }

                tls["reality"] = reality;
            }

            // uTLS is always enabled together with TLS. An empty Fingerprint falls back to
            // "chrome".
            tls["utls"] = new JsonObject
            {
                ["enabled"] = true,
                ["fingerprint"] = string.IsNullOrEmpty(server.Fingerprint) ? "chrome" : server.Fingerprint,
            };

            outbound["tls"] = tls;
        }

        // reality + vision 组合不设置 transport
        if (!(server.Security.Equals("reality", StringComparison.OrdinalIgnoreCase) &&
              server.Flow.Contains("vision")) &&
              !string.IsNullOrEmpty(server.Network) &&
              server.Network != "tcp")
        {
            // A transport is added only when Network is set and is not "tcp", and the
            // reality-plus-vision pairing also skips it.
            outbound["transport"] = BuildTransport(server);
        }

        return outbound;
    }

    private static JsonObject BuildTrojanOutbound(ServerConfig server)
    {
        var outbound = new JsonObject
        {
            ["type"] = "trojan",
            ["tag"] = "proxy",
            ["server"] = server.Address,
            ["server_port"] = server.Port,
            ["password"] = server.Password,
            // trojan 需要 TLS
            ["tls"] = new JsonObject
            {
                ["enabled"] = true,
                ["server_name"] = server.ServerName,
                ["utls"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["fingerprint"] = string.IsNullOrEmpty(server.Fingerprint) ? "chrome" : server.Fingerprint,
                },
            },
        };
        // Unlike VLESS, Trojan always gets TLS with uTLS whatever Security says. The transport
        // rule matches VLESS, minus the reality exception.
        if (!string.IsNullOrEmpty(server.Network) && server.Network != "tcp")
        {
            outbound["transport"] = BuildTransport(server);
        }

        return outbound;
    }

    private static JsonObject BuildHysteria2Outbound(ServerConfig server)
    {
        var outbound = new JsonObject
        {
            ["type"] = "hysteria2",
            ["tag"] = "proxy",
            ["server"] = server.Address,
            ["server_port"] = server.Port,
            ["password"] = server.Password,
            ["brutal_debug"] = false,
        };

        // Zero or negative bandwidth values leave up_mbps and down_mbps out of the JSON.
        if (server.UpMbps > 0)
        {
            outbound["up_mbps"] = server.UpMbps;
        }

        if (server.DownMbps > 0)
        {
            outbound["down_mbps"] = server.DownMbps;
        }

        // Examples: ObfsType "" with ObfsPassword "abc" gives salamander with that password. Both
        // empty gives no obfs key. ObfsType set with an empty password gives an obfs object
        // holding only the type.
        var obfsType = string.IsNullOrEmpty(server.ObfsType)
            ? (string.IsNullOrEmpty(server.ObfsPassword) ? "" : "salamander")
            : server.ObfsType;

        if (!string.IsNullOrEmpty(obfsType))
        {
            var obfs = new JsonObject { ["type"] = obfsType };
            if (!string.IsNullOrEmpty(server.ObfsPassword))
            {
                obfs["password"] = server.ObfsPassword;
            }

            outbound["obfs"] = obfs;
        }

        // hysteria2 需要 TLS, also when no server name is known (as for TUIC, an empty one is
        // written then).
        outbound["tls"] = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = server.ServerName,
            ["insecure"] = false,
        };

        return outbound;
    }

    private static JsonObject BuildTuicOutbound(ServerConfig server)
    {
        // Congestion control and UDP relay mode are fixed here, not read from ServerConfig. TLS is
        // always enabled.
        return new JsonObject
        {
            ["type"] = "tuic",
            ["tag"] = "proxy",
            ["server"] = server.Address,
            ["server_port"] = server.Port,
            ["uuid"] = server.Uuid,
            ["password"] = server.Password,
            ["congestion_control"] = "bbr",
            ["udp_relay_mode"] = "native",
            ["tls"] = new JsonObject
            {
                ["enabled"] = true,
                ["server_name"] = server.ServerName,
                ["insecure"] = false,
            },
        };
    }

    private static JsonObject BuildTransport(ServerConfig server)
    {
        // The "type" keeps Network's original casing, while the switch compares it lowercased.
        // Networks other than ws, grpc and http get a type-only object. SpiderX fills path or
        // service_name depending on the network.
        var transport = new JsonObject { ["type"] = server.Network };
        switch (server.Network.ToLowerInvariant())
        {
            case "ws":
                if (!string.IsNullOrEmpty(server.SpiderX)) { transport["path"] = server.SpiderX; }
                break;
            case "grpc":
                if (!string.IsNullOrEmpty(server.SpiderX)) { transport["service_name"] = server.SpiderX; }
                break;
            case "http":
                if (!string.IsNullOrEmpty(server.SpiderX)) { transport["path"] = server.SpiderX; }
                // Example: ServerName "" and Address "example.org" give host ["example.org"].
                transport["host"] = new JsonArray(string.IsNullOrEmpty(server.ServerName) ? server.Address : server.ServerName);
                break;
        }
        return transport;
    }

    private static JsonObject BuildRoute(ServerConfig server, NetworkMode mode, IReadOnlyList<string>? blockedHosts)
    {
        // "final" sends any traffic no rule matched to the proxy outbound. Domains for outbounds
        // are resolved through the "local" DNS server, IPv4 only.
        var route = new JsonObject
        {
            ["auto_detect_interface"] = true,
            ["find_process"] = false,
            ["final"] = "proxy",
            ["default_domain_resolver"] = new JsonObject { ["server"] = "local", ["strategy"] = "ipv4_only" },
            ["rules"] = BuildRouteRules(server, mode, blockedHosts),
        };

        // 绕过中国模式：使用本地 (.srs) rule-set
        if (mode == NetworkMode.BypassChina)
        {
            // In this mode Build's downgrade check has already confirmed that both files exist, so
            // both paths resolve to non-null values here.
            route["rule_set"] = new JsonArray
            {
                new JsonObject
                {
                    ["tag"] = "geoip-cn", ["type"] = "local",
                    ["format"] = "binary", ["path"] = LocalRuleSetPath("geoip-cn.srs"),
                },
                new JsonObject
                {
                    ["tag"] = "geosite-cn", ["type"] = "local",
                    ["format"] = "binary", ["path"] = LocalRuleSetPath("geosite-cn.srs"),
                },
            };
        }

        return route;
    }

    private static JsonArray BuildRouteRules(ServerConfig server, NetworkMode mode, IReadOnlyList<string>? blockedHosts)
    {
        // Rules are checked in order. Sniffing comes first so the later domain-based rules
        // (blocked hosts, geosite-cn, the node domain) can match on sniffed names. DNS traffic is
        // then handed to the dns section.
        var rules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
        };

        // 黑名单站点：用户配置的域名后缀 reject（在 sniff 之后、任何路由之前）
        if (blockedHosts is { Count: > 0 })
        {
            // The same helper builds the DNS reject rule, so route and DNS block the same
            // suffixes.
            rules.Add(BuildHostRejectRule(blockedHosts));
        }

        // 拒绝 IPv6 流量，防止 IPv6 路由环路
        rules.Add(new JsonObject { ["ip_version"] = 6, ["action"] = "reject" });

        // 私有地址流量不代理
        rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" });

        // This rule sits after the IPv6 reject and private-address rules, so those take priority
        // over China routing.
        if (mode == NetworkMode.BypassChina)
        {
            rules.Add(new JsonObject
            {
                ["rule_set"] = new JsonArray { "geoip-cn", "geosite-cn" },
                ["outbound"] = "direct",
            });
        }

        // 节点地址本身走直连（避免路由环）
        if (!string.IsNullOrWhiteSpace(server.Address))
        {
            var serverRule = new JsonObject { ["outbound"] = "direct" };
            if (IPAddress.TryParse(server.Address, out var ip))
            {
                serverRule["ip_cidr"] = new JsonArray($"{server.Address}/{(ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32)}");
            }
            else
            {
                // A hostname node is matched here as an exact domain, not a suffix.
                serverRule["domain"] = new JsonArray(server.Address);
            }

            rules.Add(serverRule);
        }

        return rules;
    }

    private static JsonObject BuildDns(ServerConfig server, NetworkMode mode, IReadOnlyList<string>? blockedHosts)
    {
        // "local" reaches DnsLocal through the direct outbound. "remote-doh" reaches DnsRemote
        // through the proxy outbound.
        var servers = new JsonArray
        {
            new JsonObject
            {
                ["tag"] = "local", ["type"] = "udp", ["server"] = DnsLocal,
                ["server_port"] = 53, ["detour"] = "direct",
            },
            new JsonObject
            {
                ["tag"] = "remote-doh", ["type"] = "https", ["server"] = DnsRemote,
                ["detour"] = "proxy",
            },
        };

        // Queries that match no DNS rule go to remote-doh, and answers are limited to IPv4.
        var dns = new JsonObject
        {
            ["servers"] = servers,
            ["final"] = "remote-doh",
            ["strategy"] = "ipv4_only",
        };

        var rules = new JsonArray();

        // 节点服务器域名走 local DNS（防止 DNS 环路）
        if (!string.IsNullOrWhiteSpace(server.Address) && !IPAddress.TryParse(server.Address, out _))
        {
            // The node hostname is resolved through the local server, not through the proxy it is
            // needed to reach. Matching by suffix also covers its subdomains.
            rules.Add(new JsonObject
            {
                ["domain_suffix"] = new JsonArray(server.Address),
                ["server"] = "local",
            });
        }

        // 黑名单站点：domain_suffix 匹配 → reject
        if (blockedHosts is { Count: > 0 })
        {
            rules.Add(BuildHostRejectRule(blockedHosts));
        }

        // 绕过中国模式：国内域名走 local DNS
        if (mode == NetworkMode.BypassChina)
        {
            rules.Add(new JsonObject
            {
                ["rule_set"] = new JsonArray("geosite-cn"),
                ["server"] = "local",
            });
        }

        // The rules key is left out when nothing was added. That happens in Global mode with an
        // IP-literal node address and no blocked hosts.
        if (rules.Count > 0)
        {
            dns["rules"] = rules;
        }

        return dns;
    }

    /// <summary>按 domain_suffix 匹配黑名单主机，命中即 reject。</summary>
    private static JsonObject BuildHostRejectRule(IReadOnlyList<string> blockedHosts)
    {
        // Hosts are copied in their given order, with no trimming, validation or deduplication.
        var array = new JsonArray();
        foreach (var host in blockedHosts)
        {
            array.Add(host);
        }

        return new JsonObject
        {
            ["domain_suffix"] = array,
            ["action"] = "reject",
        };
    }
}
