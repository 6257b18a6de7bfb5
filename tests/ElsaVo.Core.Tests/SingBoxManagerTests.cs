/*
 * Runs SingBoxManager against a real process and checks what it reports through a VpnStateManager:
 * the state sequence, the written config, the tun interface named ElsaVo and the traffic counters.
 * The cases are a normal connect and stop, a process that exits on its own, rule-set files beside
 * the binary, and starts that fail. A second class tests VpnStateManager alone: a Disconnected
 * that arrives just after Connected is held back and replayed later unless a newer event replaces
 * it, and traffic totals are turned into per-call deltas. The tests write shell scripts and set
 * Unix file modes, so they need a Unix host.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ElsaVo.Core.Models;
using ElsaVo.Core.Vpn;

namespace ElsaVo.Core.Tests;

/// <summary>SingBoxManager with a VpnStateManager, as App.g.cs joins them, running the sing-box stand-in.</summary>
public class SingBoxManagerTests
{
    /// <summary>
    /// Resolves the binary at stubs/sing-box/sing-box in the repository; tests that need different
    /// behaviour copy or wrap it instead of editing it.
    /// </summary>
    private static string StandInPath() => StandIn.RepoFile("stubs", "sing-box", "sing-box");

    /// <summary>
    /// Matches by name, the same ElsaVo that the config builder writes as the tun's interface_name.
    /// </summary>
    private static bool TunExists() => NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == "ElsaVo");

    /// <summary>
    /// Polls up to 50 times with 100 ms pauses, about five seconds, and returns quietly on timeout;
    /// the Assert after each call is what fails the test.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
    }

    [Fact]
    public async Task Connect_BringsTunUp_CountsTraffic_DisconnectRemovesIt()
    {
        var state = new VpnStateManager();
        var states = new List<VpnState>();
        // Subscribing before StartAsync lets the list catch every transition, so the whole
        // sequence can be compared exactly.
        state.StateChanged += states.Add;
        using var manager = new SingBoxManager(state) { SingBoxPath = StandInPath() };
        var node = SingBoxConfigBuilderTests.RealityNode();

        await manager.StartAsync(node, NetworkMode.Global, ["ads.example"]);
        Assert.Equal([VpnState.Connecting, VpnState.Connected], states);
        Assert.True(manager.IsRunning);
        Assert.True(manager.IsTunAlive());
        // ConfigPath is the file the manager wrote for sing-box, and its first outbound must be
        // this node's proxy.
        var proxy = JsonNode.Parse(File.ReadAllText(manager.ConfigPath))!["outbounds"]![0]!;
        Assert.Equal(node.Address, (string?)proxy["server"]);
        Assert.Equal(node.Uuid, (string?)proxy["uuid"]);

        using (var udp = new UdpClient())
        {
            // The tun's peer in 10.202.173.1/30: these packets leave through the tunnel.
            for (var i = 0; i < 20; i++) udp.Send(new byte[200], 200, "10.202.173.2", 9);
        }
        // Twenty packets of 200 bytes make 4000 bytes. The counter updates asynchronously, so it
        // is polled first, and only a lower bound is asserted because other traffic may add to it.
        await WaitUntil(() => state.Traffic.UploadBytes >= 20 * 200);
        Assert.True(state.Traffic.UploadBytes >= 20 * 200);

        await manager.StopAsync();
        // states[^2..] takes the last two entries, the ones StopAsync added after Connecting and
        // Connected.
        Assert.Equal([VpnState.Disconnecting, VpnState.Disconnected], states[^2..]);
        Assert.False(manager.IsRunning);
        // The home card's speeds come from here: a tunnel that ended reads zero.
        Assert.Equal((0L, 0L, 0L, 0L), (state.Traffic.UploadBytes, state.Traffic.DownloadBytes, state.Traffic.UploadSpeed, state.Traffic.DownloadSpeed));
        // The interface can outlive StopAsync briefly, so its removal is polled for before
        // asserting.
        await WaitUntil(() => !TunExists());
        Assert.False(TunExists());
        Assert.False(manager.IsTunAlive());
    }

    [Fact]
    public async Task SingBoxExitWhileConnected_IsAnError_AndTrafficDropsToZero()
    {
        var state = new VpnStateManager();
        // A fresh temp directory holds a script named sing-box in place of the binary.
        using var manager = new SingBoxManager(state) { SingBoxPath = Path.Combine(StandIn.TempDir(), "sing-box") };
        // A sing-box that ends on its own three seconds after starting.
        File.WriteAllText(manager.SingBoxPath, $"#!/bin/sh\nexec timeout 3 '{StandInPath()}' \"$@\"\n");
        // The user execute bit lets the script start. exec passes every argument through, and
        // timeout ends the process three seconds in, while the manager is Connected.
        File.SetUnixFileMode(manager.SingBoxPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        await manager.StartAsync(SingBoxConfigBuilderTests.RealityNode());
        Assert.Equal(VpnState.Connected, state.CurrentState);
        using (var udp = new UdpClient()) udp.Send(new byte[200], 200, "10.202.173.2", 9);
        await WaitUntil(() => state.Traffic.UploadBytes > 0);
        Assert.True(state.Traffic.UploadBytes > 0);

        // An exit the manager did not ask for must turn into Error with the exit text, and the
        // counters must reset to zero as on a normal stop.
        await WaitUntil(() => state.CurrentState == VpnState.Error);
        Assert.Contains("sing-box 退出", state.ErrorMessage);
        Assert.Equal((0L, 0L, 0L, 0L), (state.Traffic.UploadBytes, state.Traffic.DownloadBytes, state.Traffic.UploadSpeed, state.Traffic.DownloadSpeed));
    }

    [Fact]
    public async Task BypassChina_UsesRuleSetsBesideSingBox_FallsBackToGlobalWithoutThem()
    {
        var dir = StandIn.TempDir();
        var singBox = Path.Combine(dir, "sing-box");
        // A copy in its own directory leaves nothing beside it, so the rule-set files can be added
        // there later; the mode is copied so the copy stays executable.
        File.Copy(StandInPath(), singBox);
        File.SetUnixFileMode(singBox, File.GetUnixFileMode(StandInPath()));
        using var manager = new SingBoxManager(new VpnStateManager()) { SingBoxPath = singBox };

        JsonNode? RuleSets() => JsonNode.Parse(File.ReadAllText(manager.ConfigPath))!["route"]!["rule_set"];

        await manager.StartAsync(SingBoxConfigBuilderTests.RealityNode(), NetworkMode.BypassChina);
        // With no geoip-cn.srs or geosite-cn.srs beside the binary, BypassChina falls back and the
        // config has no rule_set.
        Assert.Null(RuleSets());
        await manager.StopAsync();

        // The file contents are not checked here, only that both paths reach the config in this
        // order.
        File.WriteAllBytes(Path.Combine(dir, "geoip-cn.srs"), [1]);
        File.WriteAllBytes(Path.Combine(dir, "geosite-cn.srs"), [1]);
        await manager.StartAsync(SingBoxConfigBuilderTests.RealityNode(), NetworkMode.BypassChina);
        Assert.Equal([Path.Combine(dir, "geoip-cn.srs"), Path.Combine(dir, "geosite-cn.srs")],
            RuleSets()!.AsArray().Select(r => (string)r!["path"]!));
        await manager.StopAsync();
    }

    [Fact]
    public async Task FailedStart_EndsInErrorWithRetryWords_AndReturns()
    {
        var state = new VpnStateManager();
        using var manager = new SingBoxManager(state) { SingBoxPath = Path.Combine(StandIn.TempDir(), "sing-box") };

        // SingBoxPath names a file that does not exist yet, so the process cannot start;
        // StartAsync must still return and leave the state at Error.
        await manager.StartAsync(SingBoxConfigBuilderTests.RealityNode());
        Assert.Equal(VpnState.Error, state.CurrentState);
        Assert.Contains("启动失败", state.ErrorMessage);

        // A sing-box that refuses its start the way the real one does: a FATAL line, exit code 1.
        File.WriteAllText(manager.SingBoxPath, "#!/bin/sh\necho 'FATAL[0000] start service: initialize inbound' >&2\nexit 1\n");
        File.SetUnixFileMode(manager.SingBoxPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Now the script runs but exits with code 1 and a FATAL line on stderr; the error message
        // must carry the exit text, the code and that line.
        await manager.StartAsync(SingBoxConfigBuilderTests.RealityNode());
        Assert.Equal(VpnState.Error, state.CurrentState);
        Assert.Contains("sing-box 退出", state.ErrorMessage);
        Assert.Contains("代码 1", state.ErrorMessage);
        Assert.Contains("FATAL[0000] start service", state.ErrorMessage);
        Assert.False(manager.IsRunning);
    }
}

/// <summary>
/// Drives VpnStateManager directly through UpdateState and UpdateTraffic, with no process involved.
/// </summary>
public class VpnStateManagerTests
{
    [Fact]
    public async Task DisconnectRightAfterConnected_IsHeldBack_ThenReplayed()
    {
        var state = new VpnStateManager();
        // A Disconnected right after Connected is not applied at once: CurrentState stays
        // Connected.
        state.UpdateState(VpnState.Connected);
        state.UpdateState(VpnState.Disconnected);
        Assert.Equal(VpnState.Connected, state.CurrentState);

        // Waiting 1.5 seconds gives the held-back Disconnected time to be applied.
        await Task.Delay(1500);
        Assert.Equal(VpnState.Disconnected, state.CurrentState);
    }

    [Fact]
    public async Task HeldBackDisconnect_IsDropped_WhenANewerEventCame()
    {
        var state = new VpnStateManager();
        var states = new List<VpnState>();
        state.StateChanged += states.Add;
        state.UpdateState(VpnState.Connected);
        state.UpdateState(VpnState.Disconnected);
        // The Error comes after the held Disconnected, so the held event is dropped and never
        // fires.
        state.UpdateState(VpnState.Error, "TUN 中断");

        var reconnected = new VpnStateManager();
        reconnected.UpdateState(VpnState.Connected);
        reconnected.UpdateState(VpnState.Disconnected);
        // Here the newer event is Connected again, which also cancels the replay.
        reconnected.UpdateState(VpnState.Connected);

        await Task.Delay(1500);
        // StateChanged fired only for Connected and Error; the dropped Disconnected never reached
        // the list.
        Assert.Equal([VpnState.Connected, VpnState.Error], states);
        Assert.Equal("TUN 中断", state.ErrorMessage);
        Assert.Equal(VpnState.Connected, reconnected.CurrentState);
    }

    [Fact]
    public void UpdateTraffic_ReportsPerCallDeltas_NeverNegative()
    {
        var state = new VpnStateManager();
        // Arguments are running totals, and speed is the difference from the previous call: 7000 −
        // 5000 = 2000 up and 4000 − 1000 = 3000 down.
        state.UpdateTraffic(5000, 1000);
        state.UpdateTraffic(7000, 4000);
        Assert.Equal((7000L, 4000L, 2000L, 3000L),
            (state.Traffic.UploadBytes, state.Traffic.DownloadBytes, state.Traffic.UploadSpeed, state.Traffic.DownloadSpeed));

        // Totals that fall below the last call, 100 after 7000 up and 50 after 4000 down, give
        // speed 0 rather than a negative value.
        state.UpdateTraffic(100, 50);
        Assert.Equal((100L, 0L, 0L), (state.Traffic.UploadBytes, state.Traffic.UploadSpeed, state.Traffic.DownloadSpeed));
    }
}
