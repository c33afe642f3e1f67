/*
 * Checks the runtime and assembly snapshot records the host logs. The first test runs for 20
 * seconds, so a load snapshot and at least two polled snapshots appear. It then checks that the
 * last snapshot resolved all seven targets with their field offsets. The second test uses a 2
 * second run and inspects the load-time assembly snapshot and the later assembly load records.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace BidKingVisibleProbe.Tests;

public class SnapshotTests
{
    [Fact]
    public void RuntimeSnapshotResolvesEveryTargetAtLoadAndOnThePoll()
    {
        var log = new HostRun().Run(20);

        var snapshots = log.OfKind("probe_runtime_snapshot").ToList();
        Assert.Equal("load", snapshots[0].Str("label"));
        // At least three snapshots are needed so the gap between the two polls can be measured,
        // and it must lie between 14 and 18.5 seconds.
        Assert.True(snapshots.Count >= 3);
        Assert.InRange(snapshots[2].GetProperty("ts_ms").GetInt64() - snapshots[1].GetProperty("ts_ms").GetInt64(), 14000, 18500);
        var last = snapshots[^1];
        Assert.True(last.Flag("runtimeApiReady"));
        Assert.True(last.Flag("runtimeTargetsVisible"));
        Assert.Empty(last.GetProperty("missingTargets").EnumerateArray());
        // ToDictionary throws on a repeated target name, so each target must appear once.
        var targets = last.GetProperty("targets").EnumerateArray().ToDictionary(t => t.Str("target")!);
        Assert.Equal(7, targets.Count);
        // A "0x0" pointer would mean the target was not resolved.
        Assert.All(targets.Values, t => Assert.NotEqual("0x0", t.Str("methodPointer")));
        Assert.Equal(32, targets["deal_skill_data_async_movenext"].GetProperty("skillDataFieldOffset").GetInt32());
        Assert.Equal(24, targets["deal_skill_data_async_movenext"].GetProperty("thisFieldOffset").GetInt32());
        Assert.Equal(32, targets["enter_round_movenext"].GetProperty("roomIdFieldOffset").GetInt32());
        Assert.Equal(36, targets["enter_round_movenext"].GetProperty("mapIdFieldOffset").GetInt32());
        var offsets = last.GetProperty("payloadFieldOffsets");
        Assert.Equal(0x7C, offsets.GetProperty("Battle_Handler").GetProperty("roundNum").GetInt32());
        Assert.Equal(0x58, offsets.GetProperty("Protodata.GameSkillData").GetProperty("hitItemTotalPrice_").GetInt32());
        // One probe_runtime_target record is expected for each of the seven targets.
        Assert.Equal(7, log.OfKind("probe_runtime_target").Count());
    }

    [Fact]
    public void AssemblySnapshotFindsTheGameTypesAndLaterLoadsAreRecorded()
    {
        var log = new HostRun().Run(2);

        var snapshot = log.OfKind("probe_assembly_snapshot").First();
        Assert.Equal("load", snapshot.Str("label"));
        Assert.Contains("Assembly-CSharp", snapshot.GetProperty("assemblies").EnumerateArray().Select(a => a.GetString()));
        var matches = snapshot.GetProperty("typeMatches");
        Assert.Contains("Assembly-CSharp:Battle_Handler", matches.GetProperty("Battle_Handler").EnumerateArray().Select(a => a.GetString()));
        Assert.Contains("Assembly-CSharp:Protodata.GameSkillData", matches.GetProperty("GameSkillData").EnumerateArray().Select(a => a.GetString()));
        // At least one later assembly load record must name its assembly.
        Assert.Contains(log.OfKind("probe_assembly_load"), r => !string.IsNullOrEmpty(r.Str("assembly")));
    }
}
