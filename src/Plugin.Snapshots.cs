/*
 * Writes the runtime and assembly snapshots. The runtime snapshot lists the IL2CPP images, resolves
 * the hook targets by class and method name into the shared resolved-method table, and learns the
 * payload field offsets by name, both stored under Sync. The assembly snapshot lists the managed
 * assemblies and where the game's types are found; each assembly loaded later gets one record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP;

namespace BidKingVisibleProbe;

public sealed partial class Plugin : BasePlugin
{
    /// <summary>
    /// The hook targets by key. A class name ending in "d__" names a compiler-made state machine,
    /// whose numbered suffix varies between builds, so it matches by prefix.
    /// </summary>
    private static readonly (string Key, string ClassName, string MethodName)[] RuntimeTargets =
    {
        ("battle_main_on_battle_item_sync", "Battle_Main", "OnBattleItemSync"),
        ("warehouse_add_item", "WareHouseData", "AddItem"),
        ("deal_skill_data", "Battle_Handler", "DealSkillData"),
        ("deal_skill_data_async_movenext", "<DealSkillDataAsync>d__", "MoveNext"),
        ("enter_round_movenext", "<EnterRound>d__", "MoveNext"),
        ("battle_handler_on_enter_battle", "Battle_Handler", "OnEnterBattle"),
        ("battle_handler_s2c_on_round_start", "Battle_Handler", "S2C_OnRoundStart"),
    };

    /// <summary>
    /// The classes whose field offsets GetPayloadOffset asks for.
    /// </summary>
    private static readonly string[] PayloadClassNames = { "Battle_Handler", "Protodata.GameSkillData", "Protodata.BoxInfoData" };

    /// <summary>
    /// The simple type names that WriteAssemblySnapshot looks up in every loaded managed assembly,
    /// each reported with its own list of matches.
    /// </summary>
    private static readonly string[] GameTypeNames =
    {
        "Battle_Main", "WareHouseData", "Battle_Handler", "GameSkillData", "BoxInfoData", "BattleGridItemData", "ConstantConfig",
    };

    /// <summary>
    /// Walks each candidate image's class table once per call and collects targets and payload
    /// offsets in local dictionaries. It then copies them into the shared tables under Sync and
    /// writes one probe_runtime_snapshot record. The shared tables are only added to or
    /// overwritten, never cleared here. A target found by an earlier snapshot therefore stays in
    /// _resolvedRuntimeMethods even when this pass misses it, while missingTargets reflects this
    /// pass alone.
    /// </summary>
    private static void WriteRuntimeSnapshot(string label)
    {
        var plugin = _instance;
        // Without a plugin instance there are no counters or tables to update, so the call writes
        // no record at all.
        if (plugin is null)
        {
            return;
        }

        try
        {
            // Counted before the scan, so a snapshot that throws still advances the count that the
            // next snapshot reports.
            plugin._runtimeSnapshotCount++;
            var images = TryCollectRuntimeImages();
            // Readiness only means that at least one image was listed, and it is reassigned on
            // every call.
            plugin._runtimeApiReady = images.Count > 0;
            var resolved = new Dictionary<string, ResolvedRuntimeMethod>(StringComparer.Ordinal);
            var payloadOffsets = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            foreach (var image in images.Where(IsCandidateImage))
            {
                // Bounds the walk at 24,000 classes per image. In an image with 30,000 classes,
                // indices 24,000 to 29,999 are never read, so a target defined there stays
                // missing.
                var classCount = Math.Min(image.ClassCount, 24_000);
                for (var index = 0; index < classCount; index++)
                {
                    var klass = Il2CppNative.ImageGetClass(image.Image, (UIntPtr)index);
                    var className = TryReadClassQualifiedNameFromClassPointer(klass);
                    if (string.IsNullOrEmpty(className))
                    {
                        continue;
                    }

                    // Read at most once per class, and only for a payload class or a target's class.
                    Dictionary<string, int>? offsets = null;
                    if (PayloadClassNames.Contains(className))
                    {
                        // A payload class seen again in a later image overwrites the offsets
                        // stored for it earlier.
                        payloadOffsets[className] = offsets = ReadInstanceFieldOffsets(klass);
                    }

                    foreach (var target in RuntimeTargets)
                    {
                        // For a d__ target only the prefix is compared, so "<EnterRound>d__"
                        // matches "<EnterRound>d__27". Every other target needs the exact class
                        // name.
                        var classMatches = target.ClassName.EndsWith("d__", StringComparison.Ordinal)
                            ? className.StartsWith(target.ClassName, StringComparison.Ordinal)
                            : string.Equals(className, target.ClassName, StringComparison.Ordinal);
                        // The first class that matches and has the method claims the key. Later
                        // matches in this pass, such as another numbered state machine with the
                        // same prefix, are skipped.
                        if (!classMatches || resolved.ContainsKey(target.Key))
                        {
                            continue;
                        }

                        var methodInfo = FindRuntimeMethod(klass, target.MethodName);
                        // A matching class that lacks the method does not claim the key, so a
                        // later class with the same name or prefix can still resolve it.
                        if (methodInfo == IntPtr.Zero)
                        {
                            continue;
                        }

                        // Reuses offsets already read for a payload class. Otherwise it reads them
                        // here, once per class even when several targets share it, as the three
                        // Battle_Handler targets do.
                        offsets ??= ReadInstanceFieldOffsets(klass);
                        // MethodPointer is the word read at the MethodInfo address. Each offset is
                        // -1 when the target is not of the kind that uses it or the field is
                        // absent. skillData applies only to the DealSkillDataAsync MoveNext,
                        // <>4__this to any d__ target, and roomId and mapId only where
                        // IsEnterRoundMoveNextTarget accepts the key.
                        resolved[target.Key] = new ResolvedRuntimeMethod
                        {
                            Key = target.Key,
                            ClassName = className,
                            MethodName = target.MethodName,
                            MethodInfo = methodInfo,
                            MethodPointer = ReadIntPtrSafe(methodInfo),
                            SkillDataFieldOffset = target.Key == "deal_skill_data_async_movenext" && offsets.TryGetValue("skillData", out var skillData) ? skillData : -1,
                            ThisFieldOffset = target.ClassName.EndsWith("d__", StringComparison.Ordinal) && offsets.TryGetValue("<>4__this", out var self) ? self : -1,
                            RoomIdFieldOffset = IsEnterRoundMoveNextTarget(target.Key) && offsets.TryGetValue("roomId", out var roomId) ? roomId : -1,
                            MapIdFieldOffset = IsEnterRoundMoveNextTarget(target.Key) && offsets.TryGetValue("mapId", out var mapId) ? mapId : -1,
                        };
                    }
                }
            }

            // Both tables are merged in one locked step, so a reader that also takes Sync sees
            // either none or all of this pass's entries.
            lock (Sync)
            {
                foreach (var entry in resolved)
                {
                    plugin._resolvedRuntimeMethods[entry.Key] = entry.Value;
                }

                foreach (var entry in payloadOffsets)
                {
                    plugin._payloadFieldOffsets[entry.Key] = entry.Value;
                }
            }

            // Set outside the lock, like _runtimeApiReady. It is true when this pass resolved at
            // least one target.
            plugin._runtimeTargetsVisible = resolved.Count > 0;
            var targets = resolved.Values.Select(DescribeResolvedRuntimeMethod).ToList();
            foreach (var target in resolved.Values)
            {
                bool firstReport;
                lock (Sync)
                {
                    // ReportedRuntimeTargets persists across calls, so a key reported by an
                    // earlier snapshot is not reported again, even if this pass resolved it at a
                    // different address.
                    firstReport = ReportedRuntimeTargets.Add(target.Key);
                }

                if (firstReport)
                {
                    WriteJson("probe_runtime_target", DescribeResolvedRuntimeMethod(target));
                }
            }

            // targets, missingTargets and payloadFieldOffsets describe only this pass, not the
            // merged shared tables.
            WriteJson("probe_runtime_snapshot", new Dictionary<string, object?>
            {
                ["label"] = label,
                ["count"] = plugin._runtimeSnapshotCount,
                ["runtimeApiReady"] = plugin._runtimeApiReady,
                ["runtimeTargetsVisible"] = plugin._runtimeTargetsVisible,
                ["images"] = images.Select(image => new Dictionary<string, object?>
                {
                    ["index"] = image.Index,
                    ["name"] = image.Name,
                    ["classCount"] = image.ClassCount,
                    ["scriptsCandidate"] = image.ScriptsCandidate,
                }).ToList(),
                ["targets"] = targets,
                ["missingTargets"] = RuntimeTargets.Select(target => target.Key).Where(key => !resolved.ContainsKey(key)).ToList(),
                ["payloadFieldOffsets"] = payloadOffsets,
            });
        }
        catch (Exception ex)
        {
            // An exception during the scan leaves the shared tables as they were, because the
            // merge comes after the scan. The count has already been advanced by then.
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "runtime_snapshot_failed",
                ["label"] = label,
                ["message"] = ex.GetType().Name + ": " + ex.Message,
            });
        }
    }

    /// <summary>
    /// Used for both the one-time per-target records and the snapshot's targets list, so the two
    /// show identical fields. Pointers are formatted by PtrString, and absent offsets stay -1.
    /// </summary>
    private static Dictionary<string, object?> DescribeResolvedRuntimeMethod(ResolvedRuntimeMethod target)
    {
        return new Dictionary<string, object?>
        {
            ["target"] = target.Key,
            ["className"] = target.ClassName,
            ["methodName"] = target.MethodName,
            ["methodInfo"] = PtrString(target.MethodInfo),
            ["methodPointer"] = PtrString(target.MethodPointer),
            ["skillDataFieldOffset"] = target.SkillDataFieldOffset,
            ["thisFieldOffset"] = target.ThisFieldOffset,
            ["roomIdFieldOffset"] = target.RoomIdFieldOffset,
            ["mapIdFieldOffset"] = target.MapIdFieldOffset,
        };
    }

    /// <summary>
    /// Walks a class's methods for the first one with this name; zero when there is none.
    /// </summary>
    private static IntPtr FindRuntimeMethod(IntPtr klass, string methodName)
    {
        var iter = IntPtr.Zero;
        // The IL2CPP iterator starts at zero and advances with each call until the call returns
        // zero. The 512 guard bounds the walk, so a method past the 512th is never found.
        for (var guard = 0; guard < 512; guard++)
        {
            var method = Il2CppNative.ClassGetMethods(klass, ref iter);
            if (method == IntPtr.Zero)
            {
                break;
            }

            // Only the name is compared, so for an overloaded method the first overload the
            // iterator yields is returned.
            if (string.Equals(ReadAnsi(Il2CppNative.MethodGetName(method)), methodName, StringComparison.Ordinal))
            {
                return method;
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Maps each instance field's name to its offset; static fields have no object offset.
    /// </summary>
    private static Dictionary<string, int> ReadInstanceFieldOffsets(IntPtr klass)
    {
        var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
        var iter = IntPtr.Zero;
        // The same iterator pattern and 512-field bound as FindRuntimeMethod, so fields beyond the
        // 512th are left out of the map.
        for (var guard = 0; guard < 512; guard++)
        {
            var field = Il2CppNative.ClassGetFields(klass, ref iter);
            if (field == IntPtr.Zero)
            {
                break;
            }

            var name = ReadAnsi(Il2CppNative.FieldGetName(field));
            // Unnamed fields are skipped, and a name that repeats keeps the offset of its last
            // occurrence.
            if (!string.IsNullOrEmpty(name) && !IsStaticField(field))
            {
                offsets[name] = SafeSizeT(Il2CppNative.FieldGetOffset(field));
            }
        }

        return offsets;
    }

    /// <summary>
    /// Uses only the assemblies loaded when it is called. For each game type name it asks every
    /// assembly, collecting matches and load failures, and writes one probe_assembly_snapshot
    /// record. Failures are shared across all type names, so the same assembly can fail once per
    /// name before Distinct removes the repeats.
    /// </summary>
    private static void WriteAssemblySnapshot(string label)
    {
        try
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var typeMatches = new Dictionary<string, object?>(StringComparer.Ordinal);
            var loadFailures = new List<string>();
            foreach (var typeName in GameTypeNames)
            {
                var matches = new List<string>();
                foreach (var assembly in assemblies)
                {
                    TryCollectTypeMatch(assembly, typeName, matches, loadFailures);
                }

                // An empty list means no assembly produced a match for that name, and duplicate
                // entries are dropped by ordinal comparison.
                typeMatches[typeName] = matches.Distinct(StringComparer.Ordinal).ToList();
            }

            WriteJson("probe_assembly_snapshot", new Dictionary<string, object?>
            {
                ["label"] = label,
                ["assemblyCount"] = assemblies.Length,
                ["assemblies"] = assemblies.Select(assembly => assembly.GetName().Name ?? "").OrderBy(name => name, StringComparer.Ordinal).ToList(),
                ["typeMatches"] = typeMatches,
                ["loadFailures"] = loadFailures.Distinct(StringComparer.Ordinal).ToList(),
            });
        }
        catch (Exception ex)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "assembly_snapshot_failed",
                ["label"] = label,
                ["message"] = ex.GetType().Name + ": " + ex.Message,
            });
        }
    }

    /// <summary>
    /// Matches the AssemblyLoadEventHandler signature and writes one record per call. A null short
    /// or full name is written as an empty string.
    /// </summary>
    private static void OnAssemblyLoad(object? sender, AssemblyLoadEventArgs args)
    {
        WriteJson("probe_assembly_load", new Dictionary<string, object?>
        {
            ["assembly"] = args.LoadedAssembly.GetName().Name ?? "",
            ["fullName"] = args.LoadedAssembly.FullName ?? "",
        });
    }
}
