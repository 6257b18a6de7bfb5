/*
 * Exercises account control against a fresh StandIn backend per test: a disconnect signal raised
 * by the server, the once-a-day device unbind and its status, the static SessionExpired event, and
 * Logout. Each test starts its own StandIn with await using, so no server state carries over
 * between tests, but the SessionExpired handler is static and must be removed again.
 */
using ElsaVo.Core.Api;

namespace ElsaVo.Core.Tests;

public class AccountControlTests
{
    [Fact]
    public async Task DisconnectSignal_ReportedToPollsInARow_UntilItLapses()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = standIn.NewClient();
        await client.PaidAccountAsync("leo");
        // The signal is given one second to live, which the Task.Delay further down outlasts by
        // 100 ms.
        standIn.Backend.RaiseDisconnect(client.Auth.Uid!, "管理员强制下线", TimeSpan.FromSeconds(1));

        // The App stops the VPN only after two positive polls in a row.
        Assert.Equal((true, "管理员强制下线"), await client.Auth.CheckDisconnectSignalAsync());
        // A second poll sees the same signal, so reading it does not clear it; only its lifetime
        // does.
        Assert.Equal((true, "管理员强制下线"), await client.Auth.CheckDisconnectSignalAsync());
        await Task.Delay(1100);
        // Once lapsed, the signal reads as false with an empty reason, not null.
        Assert.Equal((false, ""), await client.Auth.CheckDisconnectSignalAsync());
    }

    [Fact]
    public async Task Unbind_OncePer24Hours_StatusAgrees()
    {
        await using var standIn = await StandIn.StartAsync();
        await standIn.NewClient().PaidAccountAsync("mia");
        // A fresh install logs in first, as the App's login window does, and gets a device to unbind.
        var client = standIn.NewClient();
        Assert.True(await client.LoginAsync("mia", "secret1"));
        Assert.True((await client.Auth.GetUnbindStatusAsync()).CanUnbind);

        Assert.True((await client.Auth.UnbindDeviceAsync()).Success);

        // Logging in again within the same 24 hours gives a device to unbind, so this second
        // request meets the daily limit.
        Assert.True(await client.LoginAsync("mia", "secret1"));
        var refused = await client.Auth.UnbindDeviceAsync();
        Assert.False(refused.Success);
        // The wait is 86400 seconds (24 hours) minus the time since the first unbind; the lower
        // bound of 86000 leaves 400 seconds for a slow run.
        Assert.InRange(refused.RemainingSeconds, 86000, 86400);
        var status = await client.Auth.GetUnbindStatusAsync();
        Assert.False(status.CanUnbind);
        // Status and refusal agree: the next allowed unbind falls exactly 86400 seconds after the
        // last one.
        Assert.Equal(status.LastUnbindAt + 86400, status.NextUnbindAt);
        Assert.InRange(status.RemainingSeconds, 86000, 86400);
    }

    [Fact]
    public async Task SessionExpired_RaisedWhenTokenRevoked_NotByLoginFailure()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = standIn.NewClient();
        await client.PaidAccountAsync("nina");
        var raised = 0;
        void OnExpired() => raised++;
        // SessionExpired is static, so the handler counts events from any client in the process.
        VpnApiClient.SessionExpired += OnExpired;
        try
        {
            // A wrong password on another client must not count as an expired session.
            Assert.False(await standIn.NewClient().LoginAsync("nina", "wrong-password"));
            Assert.Equal(0, raised);

            // Unbinding the device revokes this client's token, so the next authenticated call
            // throws AuthException and raises the event once.
            Assert.True((await client.Auth.UnbindDeviceAsync()).Success);
            await Assert.ThrowsAsync<AuthException>(() => client.Auth.GetStatusAsync());
            Assert.Equal(1, raised);
        }
        finally
        {
            // Unsubscribing in finally keeps the handler from outliving this test.
            VpnApiClient.SessionExpired -= OnExpired;
        }
    }

    [Fact]
    public async Task Logout_ClearsSessionAndUserFile_KeepsDeviceId()
    {
        await using var standIn = await StandIn.StartAsync();
        var dir = StandIn.TempDir();
        var client = standIn.NewClient(dir);
        await client.PaidAccountAsync("olga");
        // The config is fetched before logging out, so the check for leftover config_cache files
        // follows real use of the client.
        await client.Auth.GetConfigAsync();
        var deviceId = client.Auth.DeviceId;
        Assert.NotNull(deviceId);

        client.Auth.Logout();
        Assert.Null(client.Auth.Uid);
        Assert.Null(client.Auth.Token);
        Assert.False(client.Auth.IsAccountUser);
        Assert.False(File.Exists(Path.Combine(dir, "user.json")));
        Assert.Empty(Directory.GetFiles(dir, "config_cache*.json"));
        // Logout clears the session but not the device id, so the same install keeps its identity.
        Assert.Equal(deviceId, client.Auth.DeviceId);
    }
}
