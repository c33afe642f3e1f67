/*
 * Runs the host with context-scan switches set in its environment and checks the
 * probe_runtime_context, probe_context_scan and graph-scan records it logs. Each test builds a
 * fresh HostRun, sets its switches, runs it and filters the log by record kind. Only the last test
 * turns on the object graph walk, which must reach the handler through Battle_Main.Instance.
 */
using System.Linq;
using Xunit;

namespace BidKingVisibleProbe.Tests;

public class ContextTests
{
    [Fact]
    public void ContextScanWritesStaticContextAndTheCachedHandlersContext()
    {
        var run = new HostRun();
        run.Environment["BIDKING_BEPINEX_ENABLE_CONTEXT_SCAN"] = "1";
        run.Environment["BIDKING_BEPINEX_ENABLE_EARLY_BATTLE_HANDLER_HARMONY"] = "1";
        var contexts = run.Run(9).OfKind("probe_runtime_context").ToList();

        var statics = contexts.First(r => r.Str("target") == "static_runtime_context");
        Assert.Equal(1203, statics.GetProperty("mapId").GetInt32());
        Assert.Equal(12, statics.GetProperty("heroCid").GetInt32());
        // Last takes the most recent native_battle_handler record. Its reason must mention
        // heartbeat, so the handler must also be reported from a heartbeat, not only when it is
        // first met.
        var cached = contexts.Last(r => r.Str("target") == "native_battle_handler");
        Assert.Contains("heartbeat", cached.Str("reason"));
        Assert.Equal(1204, cached.GetProperty("mapId").GetInt32());
        Assert.Equal(2, cached.GetProperty("round").GetInt32());
        Assert.Equal("room-7", cached.Str("roomUid"));
    }

    [Fact]
    public void StaticContextIsNotRepeatedWithinTheReplayIntervalAndNoGraphScanRunsWithoutItsSwitch()
    {
        var run = new HostRun();
        run.Environment["BIDKING_BEPINEX_ENABLE_CONTEXT_SCAN"] = "1";
        var log = run.Run(7);

        // Assert.Single with a predicate fails on zero matches and on two or more, so a second
        // static record anywhere in the seven-step run fails the test.
        Assert.Single(log.OfKind("probe_runtime_context"), r => r.Str("target") == "static_runtime_context");
        Assert.Empty(log.OfKind("probe_battle_handler_graph_scan"));
        Assert.DoesNotContain(log.OfKind("probe_runtime_context"), r => r.Str("target") == "native_battle_handler");
    }

    [Fact]
    public void BroadDiagnosticsListTheGameTypesAndTheMapAndHeroTimelines()
    {
        var run = new HostRun();
        run.Environment["BIDKING_BEPINEX_ENABLE_CONTEXT_SCAN"] = "1";
        run.Environment["BIDKING_BEPINEX_ENABLE_BROAD_CONTEXT_DIAGNOSTICS"] = "I_UNDERSTAND_PRODUCTION_NOISE_RISK";
        // These two switches take a fixed phrase as their value rather than 1.
        run.Environment["BIDKING_BEPINEX_ENABLE_UNSAFE_STATIC_FIELD_DIAGNOSTICS"] = "I_UNDERSTAND_CRASH_RISK";
        var log = run.Run(3);

        var scan = log.OfKind("probe_context_scan").First();
        Assert.Equal("ok", scan.Str("runtimeMessage"));
        var types = scan.GetProperty("candidates").EnumerateArray().Select(c => c.Str("type")).ToList();
        Assert.Contains("Battle_Handler", types);
        Assert.Contains("Battle_Main", types);
        Assert.Contains("ConstantConfig", types);
        // Indexing with [0] requires Battle_Handler to be the first candidate, not merely one of
        // them.
        var handler = scan.GetProperty("candidates")[0];
        Assert.Equal("Battle_Handler", handler.Str("type"));
        Assert.Contains("map", handler.GetProperty("nativeContextRoles").EnumerateArray().Select(r => r.GetString()));
        var map = log.OfKind("probe_map_candidate_timeline").First().GetProperty("candidates")[0];
        Assert.Equal("temporary_user_Mapid", map.Str("fieldName"));
        Assert.Equal(1203, map.GetProperty("rawInt32").GetInt32());
        var hero = log.OfKind("probe_hero_candidate_timeline").First().GetProperty("candidates")[0];
        Assert.Equal(12, hero.GetProperty("rawInt32").GetInt32());
    }

    [Fact]
    public void SafeGraphScanFindsTheHandlerFromBattleMainInstance()
    {
        var run = new HostRun();
        run.Environment["BIDKING_BEPINEX_ENABLE_CONTEXT_SCAN"] = "1";
        run.Environment["BIDKING_BEPINEX_ENABLE_SAFE_OBJECT_GRAPH_SCAN"] = "1";
        var log = run.Run(3);

        var scan = Assert.Single(log.OfKind("probe_battle_handler_graph_scan"));
        Assert.Equal(1, scan.GetProperty("candidates").GetInt32());
        Assert.True(scan.GetProperty("roots").GetInt32() >= 1);
        var context = log.OfKind("probe_runtime_context").First(r => r.Str("target") == "native_battle_handler");
        Assert.Equal("safe_object_graph_scan", context.Str("reason"));
        // The path names offset 0x10 of Battle_Main, where GameRuntime registers the handler
        // field, reached from the Instance static field that the record also reports as the root.
        Assert.Equal("Battle_Main.Instance->Battle_Main+0x10", context.Str("handlerDiscoveryPath"));
        Assert.Equal("Instance", context.Str("handlerRootField"));
        Assert.Equal("room-7", context.Str("roomUid"));
    }
}
