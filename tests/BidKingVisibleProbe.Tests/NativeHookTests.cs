/*
 * Checks the host's native hook records by starting it with single BIDKING_ switches and
 * inspecting the install and probe_target_hit records. MethodEntryRun is an xunit class fixture
 * that runs the host once for four seconds with the method-entry hook on. The first two tests
 * share that log, while the others start their own run through RunWith. The expected ids, counts
 * and orders are the values the default example scenario produces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace BidKingVisibleProbe.Tests;

/// <summary>
/// xunit builds one instance before the first NativeHookTests test and passes it to each of them,
/// so the four-second run happens once.
/// </summary>
public sealed class MethodEntryRun
{
    public List<JsonElement> Log { get; }

    public MethodEntryRun()
    {
        var run = new HostRun();
        run.Environment["BIDKING_BEPINEX_ENABLE_METHOD_ENTRY_HOOK"] = "1";
        Log = run.Run(4);
    }

    /// <summary>
    /// Keeps log order, so index 0 is the earliest hit for that target.
    /// </summary>
    public List<JsonElement> Hits(string target)
    {
        return Log.OfKind("probe_target_hit").Where(r => r.Str("target") == target).ToList();
    }
}

public class NativeHookTests : IClassFixture<MethodEntryRun>
{
    private readonly MethodEntryRun _run;

    public NativeHookTests(MethodEntryRun run)
    {
        _run = run;
    }

    /// <summary>
    /// A new HostRun per call gives each test its own temp folders and log.
    /// </summary>
    private static List<JsonElement> RunWith(string name, string value)
    {
        var run = new HostRun();
        run.Environment[name] = value;
        return run.Run(4);
    }

    [Fact]
    public void MethodEntryHooksLogEveryAddItemAndAcceptedSkillAndTheOriginalsRun()
    {
        Assert.Contains(_run.Log.OfKind("probe_method_entry_hook_installed"), r => r.Str("target") == "warehouse_add_item");
        Assert.Contains(_run.Log.OfKind("probe_method_entry_hook_installed"), r => r.Str("target") == "deal_skill_data");
        var adds = _run.Hits("warehouse_add_item");
        // Exactly two adds are expected, and the first is the one whose item fields are checked.
        Assert.Equal(2, adds.Count);
        Assert.Equal("method_entry_detour", adds[0].Str("hookMode"));
        var added = adds[0].GetProperty("battleGridItemProbe");
        Assert.Equal(100500, added.GetProperty("itemId").GetInt32());
        // The added id appearing in warehouseItemsAfter is how the test shows the original method
        // ran before the record was written.
        Assert.Contains(adds[0].GetProperty("warehouseItemsAfter").EnumerateArray(), item => item.GetProperty("itemId").GetInt32() == 100500);

        // First throws if no deal_skill_data hit exists, which fails the test.
        var skill = _run.Hits("deal_skill_data").First();
        Assert.Equal("GameSkillData", skill.Str("payloadKind"));
        Assert.Equal(3001, skill.GetProperty("skillCid").GetInt32());
        Assert.True(skill.Flag("handlerContextAccepted"));
        Assert.Equal("room-7", skill.Str("roomUid"));
        Assert.Equal(1203, skill.GetProperty("runtimeMapId").GetInt32());
    }

    [Fact]
    public void ProbeRulesDecideWhatTheHooksAcceptAndWrite()
    {
        var adds = _run.Hits("warehouse_add_item");
        Assert.True(adds[0].GetProperty("battleGridItemProbe").GetProperty("accepted").GetBoolean());
        // The second add is still logged but marked not accepted, so rejected calls produce
        // records too.
        Assert.False(adds[1].GetProperty("battleGridItemProbe").GetProperty("accepted").GetBoolean());

        // ToDictionary throws on a repeated itemCid, so each cid may appear at most once; the
        // absence of 100700 shows that payload is not written.
        var skills = _run.Hits("deal_skill_data").ToDictionary(r => r.GetProperty("itemCid").GetInt32());
        Assert.Equal("GameSkillData", skills[15011].Str("payloadKind"));
        Assert.Equal(0, skills[15011].GetProperty("gameSkillDataProbe").GetProperty("boxCount").GetInt32());
        Assert.Equal("GameSkillDataAggregateCandidate", skills[15002].Str("payloadKind"));
        Assert.Equal(42, skills[15002].GetProperty("aggregateValue").GetInt32());
        Assert.Equal(88, skills[15002].GetProperty("aggregateValueOffset").GetInt32());
        Assert.Equal("game_skill_data_offset_88", skills[15002].Str("aggregateValueSource"));
        Assert.False(skills.ContainsKey(100700));
    }

    [Fact]
    public void MoveNextHookLogsTheAsyncSkillWithTheHandlerCapturedAroundTheOriginal()
    {
        var log = RunWith("BIDKING_BEPINEX_ENABLE_DEAL_SKILL_MOVENEXT_HOOK", "1");

        // Assert.Single fails on zero or on more than one matching hit.
        var hit = Assert.Single(log.OfKind("probe_target_hit"), r => r.Str("target") == "deal_skill_data_async_movenext");
        Assert.Equal("state_machine_movenext_detour", hit.Str("hookMode"));
        Assert.Equal(3005, hit.GetProperty("skillCid").GetInt32());
        Assert.Equal("movenext_before_original", hit.Str("handlerSelectionTiming"));
        Assert.Equal("state_machine_field_scan", hit.Str("handlerSelectionSource"));
        // The handler found by scanning the state machine must be the same one recorded as the
        // declared this.
        Assert.Equal(hit.Str("handlerThis"), hit.Str("declaredHandlerThis"));
        Assert.Equal(2, hit.GetProperty("runtimeRound").GetInt32());
        Assert.Contains(log.OfKind("probe_runtime_context"), r => r.Str("reason") == "movenext_before_original");
    }

    [Fact]
    public void EnterRoundHookReportsRoomAndMapAndTheMapTheOriginalSet()
    {
        var log = RunWith("BIDKING_BEPINEX_ENABLE_MAP_DIAGNOSTICS", "1");

        var hits = log.OfKind("probe_target_hit").Where(r => r.Str("target") == "enter_round_movenext").ToList();
        // Sequence equality is order-sensitive, so the two maps must be logged in this order.
        Assert.Equal(new[] { 1203, 1204 }, hits.Select(h => h.GetProperty("mapId").GetInt32()));
        Assert.All(hits, h => Assert.Equal(7, h.GetProperty("roomId").GetInt32()));
        Assert.All(hits, h => Assert.True(h.Flag("diagnosticOnly")));
        Assert.Equal(new[] { 1203, 1204 }, hits.Select(h => h.GetProperty("nativeGameMapId").GetInt32()));
        // With map diagnostics only, no probe_runtime_context record may appear at all.
        Assert.DoesNotContain(log.OfKind("probe_runtime_context"), r => true);
    }

    [Fact]
    public void EarlyNativeDetourReportsBothMethodsThroughItsOneDetour()
    {
        // This switch takes the exact confirmation phrase rather than "1".
        var log = RunWith("BIDKING_BEPINEX_ENABLE_UNSAFE_EARLY_BATTLE_HANDLER_NATIVE", "I_UNDERSTAND_GAME_EXIT_RISK");

        // A single install record overall shows that one detour serves both registered methods.
        var installed = Assert.Single(log.OfKind("probe_method_entry_hook_installed"));
        Assert.Equal(new[] { "OnEnterBattle", "S2C_OnRoundStart" }, installed.GetProperty("registeredMethods").EnumerateArray().Select(m => m.GetString()));
        var hits = log.OfKind("probe_target_hit").Select(r => r.Str("target")).ToList();
        // Three hits in order: entering battle once, then the round start twice.
        Assert.Equal(new[] { "OnEnterBattle", "S2C_OnRoundStart", "S2C_OnRoundStart" }, hits);
        Assert.All(log.OfKind("probe_target_hit"), h => Assert.True(h.Flag("beforeContextAccepted") && h.Flag("afterContextAccepted")));
    }
}
