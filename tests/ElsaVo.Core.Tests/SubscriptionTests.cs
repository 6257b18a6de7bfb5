/*
 * Exercises the account, subscription and hosts clients against a backend started by
 * StandIn.StartAsync. It covers registration, card activation, the config compared with
 * data/config.json, status counters, bans and hosts blocklist sync. One test uses a bare TCP
 * listener that never answers, to show that an activation whose response is lost is sent only
 * once. The config-cache tests give the client a temp directory and look for config_cache*.json
 * files there, to check what is written, served while the backend is down, kept to its account and
 * cleared.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ElsaVo.Core.Api;
using ElsaVo.Core.Hosts;

namespace ElsaVo.Core.Tests;

public class SubscriptionTests
{
    /// <summary>
    /// Reads data/config.json from the test output directory, so assertions compare the returned
    /// config against that file instead of against fixed values.
    /// </summary>
    private static JsonElement DataFile() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "config.json"))).RootElement;

    [Fact]
    public async Task Activate_UnlocksConfig_UsedOrUnknownCodeFails()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = standIn.NewClient();
        Assert.True(await client.RegisterAccountAsync("frank", "secret1"));

        // The freshly registered account counts as expired: fetching the config throws
        // AuthException with this message and sets IsExpired.
        var expired = await Assert.ThrowsAsync<AuthException>(() => client.Auth.GetConfigAsync());
        Assert.Equal("会员已过期，请续费", expired.Message);
        Assert.True(client.Auth.IsExpired);

        var before = client.Auth.ExpireAt;
        var card = standIn.Backend.CreateCardCode(30);
        var expireAt = await client.Auth.ActivateAsync(card);
        Assert.Equal(expireAt, client.Auth.ExpireAt);
        // The check uses >= because the 30 days, 30 * 86400 = 2592000 seconds, may be counted from
        // now when the old expiry has already passed, which ends later than before plus 30 days.
        Assert.True(expireAt >= before + 30 * 86400L);
        Assert.False(client.Auth.IsExpired);

        var config = await client.Auth.GetConfigAsync();
        var data = DataFile();
        Assert.Equal(data.GetProperty("servers").GetArrayLength(), config.Servers.Count);
        var node = data.GetProperty("servers")[0];
        var server = config.Servers[0];
        Assert.Equal(node.GetProperty("address").GetString(), server.Address);
        Assert.Equal(node.GetProperty("port").GetInt32(), server.Port);
        Assert.Equal(node.GetProperty("protocol").GetString(), server.Protocol);
        Assert.Equal(node.GetProperty("publicKey").GetString(), server.PublicKey);
        Assert.True(server.IsRecommend);
        Assert.Equal(data.GetProperty("servers")[1].GetProperty("downMbps").GetInt32(), config.Servers[1].DownMbps);
        Assert.Equal(data.GetProperty("notifications")[0].GetProperty("title").GetString(), config.Notifications[0].Title);

        // Reusing the card fails with ApiBusinessException, and so does an unknown code; neither
        // call changes ExpireAt.
        var used = await Assert.ThrowsAsync<ApiBusinessException>(() => client.Auth.ActivateAsync(card));
        Assert.Equal("激活码无效或已被使用", used.Message);
        await Assert.ThrowsAsync<ApiBusinessException>(() => client.Auth.ActivateAsync("CARD-UNKNOWN"));
        Assert.Equal(expireAt, client.Auth.ExpireAt);
    }

    [Fact]
    public async Task Activate_WhoseResponseIsLost_IsSentOnce()
    {
        // A server that takes each request in and closes the connection without an answer.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Incremented with Interlocked because the accept loop runs on another thread than the
        // assertion.
        var received = 0;
        // The loop has no exit of its own; listener.Stop at the end makes the pending accept fail,
        // which ends the discarded task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var socket = await listener.AcceptSocketAsync();
                await socket.ReceiveAsync(new byte[65536]);
                Interlocked.Increment(ref received);
            }
        });
        var api = new VpnApiClient(VpnApiClient.CreateHttpClient(), $"http://{listener.LocalEndpoint}", "secret");

        // Any exception type is accepted; what matters is that the listener saw exactly one
        // request, so the call was not retried.
        await Assert.ThrowsAnyAsync<Exception>(() => api.ActivateAsync("uid", "CARD-1"));
        Assert.Equal(1, received);
        listener.Stop();
    }

    [Fact]
    public async Task ConfigCache_ServesServersWhileBackendIsDown_ClearRemovesIt()
    {
        // Not wrapped in await using, because the backend is disposed partway through to make it
        // unreachable.
        var standIn = await StandIn.StartAsync();
        var dir = StandIn.TempDir();
        var client = standIn.NewClient(dir);
        await client.PaidAccountAsync("grace");
        var fresh = await client.Auth.FetchConfigAsync();
        var cacheFile = Assert.Single(Directory.GetFiles(dir, "config_cache*.json"));
        // The server address must not appear as plain text in the cache file.
        Assert.DoesNotContain(fresh.Servers[0].Address, File.ReadAllText(cacheFile));

        await standIn.DisposeAsync();
        // Even with forceRefresh, the cached servers come back in the same order once the backend
        // is gone.
        var cached = await client.Auth.FetchConfigAsync(forceRefresh: true);
        Assert.Equal(fresh.Servers.Select(s => s.Address), cached.Servers.Select(s => s.Address));

        client.Auth.ClearConfigCache();
        Assert.Empty(Directory.GetFiles(dir, "config_cache*.json"));
    }

    [Fact]
    public async Task ConfigCache_IsNotServedToAnotherAccount()
    {
        await using var standIn = await StandIn.StartAsync();
        // A separate client registers the unpaid account, so the main client caches a config only
        // for paid_ida.
        Assert.True(await standIn.NewClient().RegisterAccountAsync("unpaid_henry", "secret1"));
        var client = standIn.NewClient();
        await client.PaidAccountAsync("paid_ida");
        Assert.NotEmpty((await client.Auth.GetConfigAsync()).Servers);

        Assert.True(await client.LoginAsync("unpaid_henry", "secret1"));
        // After the same client logs in as the unpaid account, paid_ida's cache must not satisfy
        // the request, so AuthException still follows.
        await Assert.ThrowsAsync<AuthException>(() => client.Auth.GetConfigAsync());
    }

    [Fact]
    public async Task Status_ReturnsTheCountersTheServerHolds()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = standIn.NewClient();
        await client.PaidAccountAsync("judy");
        // Upload 3000 plus download 7000 gives TotalUsed 10000, equal to TotalBytesLimit, and the
        // status reports TrafficExceeded while the account is not expired.
        standIn.Backend.SetTraffic(client.Auth.Uid!, 3000, 7000, 10000);

        var status = await client.Auth.GetStatusAsync();
        Assert.Equal(client.Auth.Uid, status.Uid);
        Assert.Equal(3000, status.UploadBytes);
        Assert.Equal(7000, status.DownloadBytes);
        Assert.Equal(10000, status.TotalUsed);
        Assert.Equal(10000, status.TotalBytesLimit);
        Assert.True(status.TrafficExceeded);
        Assert.False(status.Expired);
        Assert.Equal(client.Auth.ExpireAt, status.ExpireAt);
    }

    [Fact]
    public async Task Ban_ConfigFetchThrowsBanExceptionWithReasonAndEnd()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = standIn.NewClient();
        await client.PaidAccountAsync("kate");
        var until = DateTimeOffset.UtcNow.AddDays(3).ToUnixTimeSeconds();
        standIn.Backend.Ban(client.Auth.Uid!, "违规使用", until);

        // forceRefresh makes the fetch reach the backend, which answers for the banned account
        // with a BanException carrying the reason and the end time in Unix seconds.
        var ban = await Assert.ThrowsAsync<BanException>(() => client.Auth.FetchConfigAsync(forceRefresh: true));
        Assert.Equal("违规使用", ban.BanReason);
        Assert.Equal(until, ban.BannedUntil);
    }

    [Fact]
    public async Task Hosts_SyncParsesAndDeduplicates_SecondSyncUnchanged()
    {
        await using var standIn = await StandIn.StartAsync();

        var first = await HostsBlocklist.SyncAsync(standIn.BaseUrl);
        Assert.True(first.Success, first.Error);
        Assert.True(first.Changed);
        // Domains come back in sorted order with duplicates removed, and Count matches that list
        // of three.
        Assert.Equal(["ads.example.com", "malware.example.org", "tracker.example.net"], HostsBlocklist.Domains);
        Assert.Equal(3, first.Count);

        // Syncing the same list again succeeds but reports no change.
        var second = await HostsBlocklist.SyncAsync(standIn.BaseUrl);
        Assert.True(second.Success);
        Assert.False(second.Changed);
    }
}
