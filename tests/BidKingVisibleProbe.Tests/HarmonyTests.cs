/*
 * Checks what the host logs when prefix switches are turned on through environment variables:
 * which targets are hit, in what order, and with which arguments and handler context. It also
 * checks how a disable switch and the raw-diagnostics phrase change that output. The expected
 * sequences follow ScenarioRunner.Play. Each round, Play calls EnterRound, then OnEnterBattle on
 * the first round only, then S2C_OnRoundStart, AddItem for each item, OnBattleItemSync, and then
 * each skill.
 */
using System.Linq;
using Xunit;

namespace BidKingVisibleProbe.Tests;

public class HarmonyTests
{
    [Fact]
    public void HarmonyPatchLogsEachCallWithItsArgumentsAndTheOriginalRuns()
    {
        var run = new HostRun();
        run.Environment["BIDKING_BEPINEX_ENABLE_HARMONY_PATCH"] = "1";
        run.Environment["BIDKING_BEPINEX_ENABLE_METHOD_ENTRY_HOOK"] = "1";
        var log = run.Run(9);

        Assert.Equal(2, log.OfKind("probe_patch_attempt").First().GetProperty("installed").GetInt32());
        Assert.Contains(log.OfKind("probe_heartbeat"), h => h.Flag("patched"));
        var hits = log.OfKind("probe_target_hit").Where(r => r.Str("hookMode") == "harmony_prefix").ToList();
        // Play calls AddItem for a round's items and then OnBattleItemSync once, so two such pairs
        // mean two rounds with one item each.
        Assert.Equal(new[] { "WareHouseData.AddItem", "Battle_Main.OnBattleItemSync", "WareHouseData.AddItem", "Battle_Main.OnBattleItemSync" }, hits.Select(h => h.Str("target")));
        Assert.Equal("BattleGridItemData", hits[0].GetProperty("args")[0].Str("type"));
        // The prefix runs first; the game's own AddItem then reaches the native entry hook.
        var order = log.OfKind("probe_target_hit").Select(r => r.Str("target")).ToList();
        // IndexOf returns the first match, so the native warehouse_add_item hit must come directly
        // after the first AddItem prefix hit.
        Assert.Equal(order.IndexOf("WareHouseData.AddItem") + 1, order.IndexOf("warehouse_add_item"));
    }

    [Fact]
    public void DealSkillDataPrefixesLogAcceptedAndAggregateSkillsOnly()
    {
        var run = new HostRun();
        run.Environment["BIDKING_BEPINEX_ENABLE_DEAL_SKILL_DATA_HARMONY"] = "1";
        var log = run.Run(9);

        Assert.Contains(log.OfKind("probe_heartbeat"), h => h.Flag("dealSkillDataHarmonyInstalled"));
        // ToDictionary throws on a repeated itemCid, so each item id may be logged only once. The
        // keys are then compared in the dictionary's enumeration order.
        var hits = log.OfKind("probe_target_hit").ToDictionary(r => r.GetProperty("itemCid").GetInt32());
        Assert.Equal(new[] { 100500, 15011, 15002, 100800 }, hits.Keys);
        Assert.Equal("GameSkillData", hits[100500].Str("payloadKind"));
        Assert.Equal(3001, hits[100500].GetProperty("skillCid").GetInt32());
        Assert.Equal("room-7", hits[100500].Str("roomUid"));
        Assert.Equal("GameSkillDataAggregateCandidate", hits[15002].Str("payloadKind"));
        Assert.Equal("deal_skill_data_async_harmony", hits[100800].Str("target"));
    }

    [Fact]
    public void EarlyHandlerPrefixesLogEachCallWithTheHandlerContext()
    {
        var run = new HostRun();
        run.Environment["BIDKING_BEPINEX_ENABLE_EARLY_BATTLE_HANDLER_HARMONY"] = "1";
        var log = run.Run(9);

        Assert.Contains(log.OfKind("probe_heartbeat"), h => h.Flag("earlyBattleHandlerHarmonyInstalled"));
        var hits = log.OfKind("probe_target_hit").ToList();
        // OnEnterBattle is expected once because Play calls it only when i is 0, while
        // S2C_OnRoundStart comes on every round.
        Assert.Equal(new[] { "Battle_Handler.OnEnterBattle", "Battle_Handler.S2C_OnRoundStart", "Battle_Handler.S2C_OnRoundStart" }, hits.Select(h => h.Str("target")));
        Assert.All(hits, h => Assert.True(h.Flag("handlerContextAccepted")));
        Assert.Equal(new[] { 1203, 1203, 1204 }, hits.Select(h => h.GetProperty("nativeGameMapId").GetInt32()));
    }

    [Fact]
    public void DisableWinsOverEnableAndModeFileAndTheRawPhraseAddsAggregateDiagnostics()
    {
        var run = new HostRun { ModeFileText = "early_battle_handler_harmony" };
        run.Environment["BIDKING_BEPINEX_ENABLE_EARLY_BATTLE_HANDLER_HARMONY"] = "1";
        run.Environment["BIDKING_BEPINEX_DISABLE_EARLY_BATTLE_HANDLER_HARMONY"] = "1";
        run.Environment["BIDKING_BEPINEX_ENABLE_DEAL_SKILL_DATA_HARMONY"] = "1";
        run.Environment["BIDKING_BEPINEX_ENABLE_AGGREGATE_RAW_DIAGNOSTICS"] = "I_UNDERSTAND_PRODUCTION_NOISE_RISK";
        var log = run.Run(4);

        // Only the first heartbeat is read for the flag.
        Assert.False(log.OfKind("probe_heartbeat").First().Flag("earlyBattleHandlerHarmonyEnabled"));
        Assert.DoesNotContain(log.OfKind("probe_patch_attempt"), r => r.Str("target") == "early_battle_handler_harmony");
        var hits = log.OfKind("probe_target_hit").ToDictionary(r => r.GetProperty("itemCid").GetInt32());
        Assert.Equal("harmony_instance", hits[15002].GetProperty("aggregateRawDiagnostics").Str("ownerLabel"));
        // The raw aggregate block must be attached only to the aggregate candidate (itemCid
        // 15002), not to the plain GameSkillData hit.
        Assert.False(hits[100500].TryGetProperty("aggregateRawDiagnostics", out _));
    }
}
