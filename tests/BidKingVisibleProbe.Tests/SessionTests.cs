/*
 * Checks how runs start their logs and sessions, and how the heartbeat reports switches. The first
 * test reuses one HostRun, so both runs share a data folder and a log path. The second test sets a
 * mode file together with a mix of environment switches, then compares the first heartbeat's flags
 * with what each input should yield.
 */
using System.Linq;
using Xunit;

namespace BidKingVisibleProbe.Tests;

public class SessionTests
{
    [Fact]
    public void EachStartBeginsAFreshLogWithItsOwnSession()
    {
        var run = new HostRun();
        var first = run.Run(2);
        // The second run writes to the same path as the first, so its log would still hold the
        // first run's records unless the host starts a new file.
        var second = run.Run(2);

        Assert.Equal("probe_loaded", second[0].Str("kind"));
        var sessionId = second[0].Str("probeSessionId");
        Assert.False(string.IsNullOrEmpty(sessionId));
        Assert.NotEqual(first[0].Str("probeSessionId"), sessionId);
        // Every record, not just the first, must carry the new session id.
        Assert.All(second, record => Assert.Equal(sessionId, record.Str("probeSessionId")));
        Assert.Single(second.OfKind("probe_loaded"));
    }

    [Fact]
    public void HeartbeatRepeatsAndReportsSwitchesReadOnce()
    {
        var run = new HostRun { ModeFileText = "MAP_DIAGNOSTICS" };
        run.Environment["BIDKING_BEPINEX_ENABLE_CONTEXT_SCAN"] = "1";
        run.Environment["BIDKING_BEPINEX_ENABLE_DEAL_SKILL_DATA_HARMONY"] = "1";
        // Enable and disable are both set; the false flag expected below shows that disable wins.
        run.Environment["BIDKING_BEPINEX_DISABLE_DEAL_SKILL_DATA_HARMONY"] = "1";
        run.Environment["BIDKING_BEPINEX_ENABLE_BROAD_CONTEXT_DIAGNOSTICS"] = "1";
        // "true" rather than "1" is expected to leave the method-entry hook off.
        run.Environment["BIDKING_BEPINEX_ENABLE_METHOD_ENTRY_HOOK"] = "true";
        run.Environment["BIDKING_BEPINEX_ENABLE_UNSAFE_EARLY_BATTLE_HANDLER_NATIVE"] = "I_UNDERSTAND_GAME_EXIT_RISK";
        // Nine seconds leaves room for two heartbeats, whose spacing must fall between 5 and 9
        // seconds.
        var heartbeats = run.Run(9).OfKind("probe_heartbeat").ToList();

        Assert.True(heartbeats.Count >= 2);
        Assert.InRange(heartbeats[1].GetProperty("ts_ms").GetInt64() - heartbeats[0].GetProperty("ts_ms").GetInt64(), 5000, 9000);
        var beat = heartbeats[0];
        Assert.True(beat.Flag("contextScanEnabled"));
        Assert.True(beat.Flag("mapDiagnosticsEnabled"));
        Assert.False(beat.Flag("dealSkillDataHarmonyEnabled"));
        Assert.False(beat.Flag("broadContextDiagnosticsEnabled"));
        Assert.True(beat.Flag("earlyBattleHandlerNativeEnabled"));
        Assert.False(beat.Flag("methodEntryHookEnabled"));
        Assert.False(beat.Flag("harmonyPatchEnabled"));
    }
}
