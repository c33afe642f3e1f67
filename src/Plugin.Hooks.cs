/*
 * Watches battle-handler methods in two ways, a native detour and Harmony prefixes, and writes one
 * structured JSON log entry per relevant call ("probe_target_hit", or "probe_error" when reading
 * fails). Each hook captures the handler's battle context through
 * TryRememberAndWriteBattleHandlerContext and copies selected context keys to the top level of its
 * payload. The skill-data prefix also reads a GameSkillData probe and, for aggregate battle-tool
 * items, works out a count or average through an ordered chain of memory reads and fallbacks.
 * Average items gather decimal candidates by scanning raw memory as float, scaled int, double and
 * decimal text, and then keep only those that agree with an integer anchor. Every hook lets the
 * game's own method run: the prefixes return true, and the detour calls the original between its
 * before and after reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using MonoMod.RuntimeDetour;

namespace BidKingVisibleProbe
{
    public sealed partial class Plugin : BasePlugin
    {
        /// <summary>
        /// Replacement for a native one-reference-argument battle-handler method. It runs only for
        /// methods registered in _earlyBattleHandlerOneRefMethodNames. It takes a context snapshot
        /// before the original, calls the original, takes a second snapshot after it, and logs one
        /// entry that records both outcomes.
        /// </summary>
        private static void EarlyBattleHandlerOneRefHook(nint instance, nint arg0, nint method)
        {
            Plugin? plugin = _instance;
            // A null name means the method pointer was never registered. In that case no context
            // is read and nothing is logged, but the original is still forwarded.
            string? handlerName = EarlyBattleHandlerOneRefTargetName(method);
            Dictionary<string, object>? beforeContext = null;
            bool beforeAccepted = false;
            // The before snapshot is taken outside the try block, so an exception here is not
            // turned into a probe_error entry.
            if (!string.IsNullOrEmpty(handlerName)) {
                beforeAccepted = TryRememberAndWriteBattleHandlerContext(
                    new BattleHandlerSelection {
                        Timing = "native_before_original",
                        Source = "native_method_instance",
                        HandlerThis = instance,
                    },
                    handlerName + "_before_original",
                    out beforeContext);
            }
            // The original is called between the two snapshots, so a comparison of before and
            // after shows any state the handler itself changes.
            plugin?._earlyBattleHandlerOneRefOriginal?.Invoke(instance, arg0, method);
            if (string.IsNullOrEmpty(handlerName)) {
                return;
            }

            // Everything after the original call is wrapped in this try. A failure in the after
            // read or in payload building becomes a probe_error entry and does not propagate into
            // the game's call.
            try {
                bool afterAccepted = TryRememberAndWriteBattleHandlerContext(
                    new BattleHandlerSelection {
                        Timing = "native_after_original",
                        Source = "native_method_instance",
                        HandlerThis = instance,
                    },
                    handlerName + "_after_original",
                    out Dictionary<string, object>? afterContext);
                // An accepted after snapshot wins. Otherwise the before snapshot is used when it
                // exists, and the after snapshot only as a last resort. For example, if before was
                // accepted and after was rejected, beforeContext is logged.
                Dictionary<string, object>? handlerContext = afterAccepted
                    ? afterContext
                    : beforeContext ?? afterContext;
                // The three raw pointers are logged as strings, so entries can be matched against
                // other native diagnostics.
                Dictionary<string, object> payload = new Dictionary<string, object> {
                    ["target"] = handlerName,
                    ["methodName"] = handlerName,
                    ["hookMode"] = "early_battle_handler_native_filtered_detour",
                    ["instance"] = PtrString(instance),
                    ["arg0"] = PtrString(arg0),
                    ["methodArg"] = PtrString(method),
                    ["beforeContextAccepted"] = beforeAccepted,
                    ["afterContextAccepted"] = afterAccepted,
                    ["handlerContextAccepted"] = beforeAccepted || afterAccepted,
                    ["instanceClass"] = TryReadObjectClassName(instance) ?? "",
                };
                // The whole context is nested, and its key fields are also copied to the top level
                // under payload names. For example, "mapId" becomes "runtimeMapId" and "roundNum"
                // becomes "runtimeRound", so queries don't have to open handlerContext.
                if (handlerContext != null) {
                    payload["handlerContext"] = handlerContext;
                    CopyContextField(handlerContext, payload, "mapId", "runtimeMapId");
                    CopyContextField(handlerContext, payload, "nativeChosenMapId", "nativeChosenMapId");
                    CopyContextField(handlerContext, payload, "nativeGameMapId", "nativeGameMapId");
                    CopyContextField(handlerContext, payload, "nativeGameMatchMapId", "nativeGameMatchMapId");
                    CopyContextField(handlerContext, payload, "mapFieldDisagreement", "mapFieldDisagreement");
                    CopyContextField(handlerContext, payload, "roomUid", "roomUid");
                    CopyContextField(handlerContext, payload, "curGameUid", "curGameUid");
                    CopyContextField(handlerContext, payload, "roundNum", "runtimeRound");
                    CopyContextField(handlerContext, payload, "curRound", "runtimeCurRound");
                }
                WriteJson("probe_target_hit", payload);
            } catch (Exception exc) {
                WriteJson("probe_error", new Dictionary<string, object> {
                    ["code"] = "early_battle_handler_native_hook_error",
                    ["target"] = handlerName,
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }
        }

        /// <summary>
        /// Maps a native method pointer back to the handler name it was registered under. It
        /// returns null when the plugin instance is missing, when the pointer is zero, or when the
        /// pointer is not registered.
        /// </summary>
        private static string? EarlyBattleHandlerOneRefTargetName(nint method)
        {
            Plugin? plugin = _instance;
            if (plugin == null || method == IntPtr.Zero) {
                return null;
            }
            // The name table is shared state read from game threads, so the lookup happens under
            // the same Sync lock used by the other code that touches it.
            lock (Sync) {
                return plugin._earlyBattleHandlerOneRefMethodNames.TryGetValue(method, out string? name)
                    ? name
                    : null;
            }
        }

        /// <summary>
        /// Harmony prefix that TryPatchByName installs. It logs each call with the described
        /// instance and arguments and lets the original run.
        /// </summary>
        private static bool HarmonyTargetHitPrefix(object __instance, MethodBase __originalMethod, object?[] __args)
        {
            try {
                WriteJson("probe_target_hit", new Dictionary<string, object?> {
                    ["target"] = __originalMethod?.DeclaringType?.Name + "." + __originalMethod?.Name,
                    ["methodName"] = __originalMethod?.Name ?? "",
                    ["hookMode"] = "harmony_prefix",
                    ["instance"] = DescribeObject(__instance, 2),
                    ["args"] = (__args ?? Array.Empty<object?>()).Select(arg => DescribeObject(arg, 2)).ToList(),
                    ["argCount"] = __args?.Length ?? 0,
                });
            } catch (Exception exc) {
                WriteJson("probe_error", new Dictionary<string, object?> {
                    ["code"] = "harmony_prefix_error",
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }
            return true;
        }

        /// <summary>
        /// Generic Harmony prefix for battle-handler methods. It always logs a hit. It also adds
        /// handler context when the managed instance resolves to a native object whose class name
        /// contains "Battle_Handler".
        /// </summary>
        private static bool EarlyBattleHandlerContextPrefix(object __instance, MethodBase __originalMethod, object?[] __args)
        {
            try {
                string methodName = __originalMethod?.Name ?? "";
                string typeName = __originalMethod?.DeclaringType?.FullName
                                  ?? __originalMethod?.DeclaringType?.Name
                                  ?? "";
                string qualified = string.IsNullOrEmpty(typeName) ? methodName : typeName + "." + methodName;
                // Converts the managed wrapper to its native object pointer. The class-name read
                // and the context snapshot both work on that pointer.
                nint handlerPtr = TryGetIl2CppObjectPointer(__instance);
                string instanceClass = TryReadObjectClassName(handlerPtr) ?? "";
                bool contextAccepted = false;
                Dictionary<string, object>? handlerContext = null;
                // The class-name check is a case-insensitive substring match. Both hooked handler
                // classes and any subclass whose name contains the text pass it.
                if (IsPlausiblePointer(handlerPtr) && instanceClass.IndexOf("Battle_Handler", StringComparison.OrdinalIgnoreCase) >= 0) {
                    BattleHandlerSelection selection = new BattleHandlerSelection {
                        Timing = "harmony_prefix",
                        Source = "harmony_instance",
                        HandlerThis = handlerPtr,
                    };
                    contextAccepted = TryRememberAndWriteBattleHandlerContext(
                        selection,
                        "harmony_" + methodName + "_prefix",
                        out handlerContext);
                }
                // Unlike the native detour, this payload carries the declaring type and the
                // argument count instead of raw argument pointers.
                Dictionary<string, object> payload = new Dictionary<string, object> {
                    ["target"] = qualified,
                    ["methodName"] = methodName,
                    ["typeName"] = typeName,
                    ["hookMode"] = "early_battle_handler_harmony_prefix",
                    ["instance"] = PtrString(handlerPtr),
                    ["instanceClass"] = instanceClass,
                    ["handlerContextAccepted"] = contextAccepted,
                    ["argCount"] = __args?.Length ?? 0,
                };
                if (handlerContext != null) {
                    payload["handlerContext"] = handlerContext;
                    CopyContextField(handlerContext, payload, "mapId", "runtimeMapId");
                    CopyContextField(handlerContext, payload, "nativeChosenMapId", "nativeChosenMapId");
                    CopyContextField(handlerContext, payload, "nativeGameMapId", "nativeGameMapId");
                    CopyContextField(handlerContext, payload, "nativeGameMatchMapId", "nativeGameMatchMapId");
                    CopyContextField(handlerContext, payload, "mapFieldDisagreement", "mapFieldDisagreement");
                    CopyContextField(handlerContext, payload, "roomUid", "roomUid");
                    CopyContextField(handlerContext, payload, "curGameUid", "curGameUid");
                    CopyContextField(handlerContext, payload, "roundNum", "runtimeRound");
                    CopyContextField(handlerContext, payload, "curRound", "runtimeCurRound");
                }
                WriteJson("probe_target_hit", payload);
            } catch (Exception exc) {
                WriteJson("probe_error", new Dictionary<string, object> {
                    ["code"] = "early_battle_handler_harmony_prefix_error",
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }

            // Returning true lets Harmony run the original method. This holds even after an
            // exception was logged.
            return true;
        }

        /// <summary>
        /// Harmony prefix for DealSkillData and DealSkillDataAsync. It reads the skill-data object
        /// passed as the first argument. It writes an entry only when the skill probe is accepted
        /// or the item is an aggregate battle-tool candidate, so ordinary skill calls produce no
        /// log lines.
        /// </summary>
        private static bool DealSkillDataHarmonyPrefix(object __instance, MethodBase __originalMethod, object?[] __args)
        {
            try {
                string methodName = __originalMethod?.Name ?? "";
                // Both method variants share this prefix. The target label tells their entries
                // apart.
                string target = string.Equals(methodName, "DealSkillDataAsync", StringComparison.Ordinal)
                    ? "deal_skill_data_async_harmony"
                    : "deal_skill_data_harmony";
                nint instance = TryGetIl2CppObjectPointer(__instance);
                // The first argument is treated as the skill-data object. With no arguments the
                // pointer stays zero, and the probe is then expected to come back null.
                nint arg0 = __args != null && __args.Length > 0
                    ? TryGetIl2CppObjectPointer(__args[0])
                    : IntPtr.Zero;
                string instanceClass = TryReadObjectClassName(instance) ?? "";
                Dictionary<string, object>? handlerContext = null;
                bool contextAccepted = false;
                if (IsPlausiblePointer(instance) && instanceClass.IndexOf("Battle_Handler", StringComparison.OrdinalIgnoreCase) >= 0) {
                    contextAccepted = TryRememberAndWriteBattleHandlerContext(
                        new BattleHandlerSelection {
                            Timing = "deal_skill_data_harmony_prefix",
                            Source = "harmony_instance",
                            HandlerThis = instance,
                        },
                        target + "_prefix",
                        out handlerContext);
                }
                Dictionary<string, object> payload = new Dictionary<string, object> {
                    ["target"] = target,
                    ["methodName"] = methodName,
                    ["typeName"] = __originalMethod?.DeclaringType?.FullName
                                   ?? __originalMethod?.DeclaringType?.Name
                                   ?? "",
                    ["hookMode"] = "deal_skill_data_harmony_prefix",
                    ["instance"] = PtrString(instance),
                    ["arg0"] = PtrString(arg0),
                    ["handlerContextAccepted"] = contextAccepted,
                    ["instanceClass"] = TryReadObjectClassName(instance) ?? "",
                    ["arg0Class"] = TryReadObjectClassName(arg0) ?? "",
                    ["argCount"] = __args?.Length ?? 0,
                };
                // The context is always nested when one exists. Its fields are promoted to the top
                // level only when it was accepted, so a rejected snapshot's map or round values
                // never appear as top-level fields.
                if (handlerContext != null) {
                    payload["handlerContext"] = handlerContext;
                    if (contextAccepted) {
                        CopyContextField(handlerContext, payload, "mapId", "runtimeMapId");
                        CopyContextField(handlerContext, payload, "nativeChosenMapId", "nativeChosenMapId");
                        CopyContextField(handlerContext, payload, "nativeGameMapId", "nativeGameMapId");
                        CopyContextField(handlerContext, payload, "nativeGameMatchMapId", "nativeGameMatchMapId");
                        CopyContextField(handlerContext, payload, "mapFieldDisagreement", "mapFieldDisagreement");
                        CopyContextField(handlerContext, payload, "roomUid", "roomUid");
                        CopyContextField(handlerContext, payload, "curGameUid", "curGameUid");
                        CopyContextField(handlerContext, payload, "roundNum", "runtimeRound");
                        CopyContextField(handlerContext, payload, "curRound", "runtimeCurRound");
                    }
                }
                // The probe is read from the skill-data pointer, with the handler instance as its
                // owner. The owner is the object that the quality-row and owner scans later read
                // from.
                Dictionary<string, object>? probe = TryReadGameSkillDataProbe(arg0, instance);
                if (AddGameSkillDataProbeFields(payload, probe, instance, "harmony_instance", arg0)) {
                    WriteJson("probe_target_hit", payload);
                }
            } catch (Exception exc) {
                WriteJson("probe_error", new Dictionary<string, object> {
                    ["code"] = "deal_skill_data_harmony_prefix_error",
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }
            return true;
        }

        /// <summary>
        /// Adds a GameSkillData probe to a hit payload: an accepted probe has its parsed fields
        /// promoted, an aggregate-tool candidate its aggregate fields and raw diagnostics, and a null
        /// probe a rejected placeholder. Returns the write gate: accepted, or an aggregate-tool
        /// candidate, so ordinary skill calls produce no log lines.
        /// </summary>
        private static bool AddGameSkillDataProbeFields(
            Dictionary<string, object> payload,
            Dictionary<string, object>? probe,
            nint instance,
            string ownerLabel,
            nint arg0)
        {
            if (probe != null) {
                payload["gameSkillDataProbe"] = probe;
                // An accepted probe is tagged as GameSkillData, and its parsed fields are
                // promoted to the top level. Keys the probe lacks are skipped, not defaulted.
                if (probe.TryGetValue("accepted", out object? acceptedValue) && acceptedValue is bool accepted && accepted) {
                    payload["payloadKind"] = "GameSkillData";
                    CopyProbeField(probe, payload, "skillCid");
                    CopyProbeField(probe, payload, "heroCid");
                    CopyProbeField(probe, payload, "mapCid");
                    CopyProbeField(probe, payload, "itemCid");
                    CopyProbeField(probe, payload, "castRound");
                    CopyProbeField(probe, payload, "hitItemTotalPrice");
                    CopyProbeField(probe, payload, "aggregateValue");
                    CopyProbeField(probe, payload, "aggregateValueOffset");
                    CopyProbeField(probe, payload, "aggregateValueSource");
                    CopyProbeField(probe, payload, "aggregateDecimalValue");
                    CopyProbeField(probe, payload, "aggregateValueKind");
                    CopyProbeField(probe, payload, "aggregateDecimalSource");
                    CopyProbeField(probe, payload, "aggregateDecimalCandidates");
                    CopyProbeField(probe, payload, "aggregateOwnerOffset");
                    CopyProbeField(probe, payload, "aggregateCandidateOffsets");
                    CopyProbeField(probe, payload, "ownerQualityRows");
                    CopyProbeField(probe, payload, "hitItemTypes");
                    CopyProbeField(probe, payload, "hitItemQualities");
                    CopyProbeField(probe, payload, "boxes");
                } else if (IsAggregateBattleToolSkillProbe(probe)) {
                    payload["payloadKind"] = "GameSkillDataAggregateCandidate";
                    payload["aggregateDiagnosticOnly"] = true;
                    payload["aggregateToolKind"] = AggregateBattleToolKind(probe);
                    CopyProbeField(probe, payload, "skillCid");
                    CopyProbeField(probe, payload, "heroCid");
                    CopyProbeField(probe, payload, "mapCid");
                    CopyProbeField(probe, payload, "itemCid");
                    CopyProbeField(probe, payload, "castRound");
                    CopyProbeField(probe, payload, "hitItemTotalPrice");
                    CopyProbeField(probe, payload, "aggregateValue");
                    CopyProbeField(probe, payload, "aggregateValueOffset");
                    CopyProbeField(probe, payload, "aggregateValueSource");
                    CopyProbeField(probe, payload, "aggregateDecimalValue");
                    CopyProbeField(probe, payload, "aggregateValueKind");
                    CopyProbeField(probe, payload, "aggregateDecimalSource");
                    CopyProbeField(probe, payload, "aggregateDecimalCandidates");
                    CopyProbeField(probe, payload, "aggregateCandidateOffsets");
                    CopyProbeField(probe, payload, "hitBoxList");
                    CopyProbeField(probe, payload, "hitItemTypeList");
                    CopyProbeField(probe, payload, "hitItemQualityList");
                    CopyProbeField(probe, payload, "hitItemTypes");
                    CopyProbeField(probe, payload, "hitItemQualities");
                    CopyProbeField(probe, payload, "boxCount");
                    CopyProbeField(probe, payload, "boxes");
                    AddAggregateSkillRawDiagnostics(payload, instance, ownerLabel, arg0, probe);
                }
            } else {
                // A null probe is recorded as rejected, with the address that failed. That
                // placeholder is then dropped by the write gate below, because it is neither
                // accepted nor a candidate.
                payload["gameSkillDataProbe"] = new Dictionary<string, object> {
                    ["accepted"] = false,
                    ["rejectReason"] = "skill_data_pointer_missing",
                    ["address"] = PtrString(arg0),
                };
            }
            // The gate repeats the accepted test here because the branch above only decided
            // which fields to copy. Nothing is written unless one of these two conditions
            // holds.
            bool probeAccepted = probe != null
                                 && probe.TryGetValue("accepted", out object? probeAcceptedValue)
                                 && probeAcceptedValue is bool probeBool
                                 && probeBool;
            bool aggregateDiagnosticCandidate = IsAggregateBattleToolSkillProbe(probe);
            return probeAccepted || aggregateDiagnosticCandidate;
        }

        /// <summary>
        /// Tries to read each of the three raw pointers as a method-info structure. Only the reads
        /// that succeed are added, so the payload shows which argument actually held the method
        /// descriptor.
        /// </summary>
        private static void AddPointerDiagnostics(Dictionary<string, object> payload, nint instance, nint arg0, nint method)
        {
            Dictionary<string, object>? instanceAsMethodInfo = TryReadMethodInfoProbe(instance);
            if (instanceAsMethodInfo != null) {
                payload["instanceAsMethodInfo"] = instanceAsMethodInfo;
            }

            Dictionary<string, object>? argAsMethodInfo = TryReadMethodInfoProbe(arg0);
            if (argAsMethodInfo != null) {
                payload["arg0AsMethodInfo"] = argAsMethodInfo;
            }

            Dictionary<string, object>? methodArgAsMethodInfo = TryReadMethodInfoProbe(method);
            if (methodArgAsMethodInfo != null) {
                payload["methodArgAsMethodInfo"] = methodArgAsMethodInfo;
            }
        }

        /// <summary>
        /// Copies one key only if the source has it. Absent keys stay absent in the target instead
        /// of being set to null.
        /// </summary>
        private static void CopyProbeField(
            Dictionary<string, object> source,
            Dictionary<string, object> target,
            string key)
        {
            if (source.TryGetValue(key, out object? value)) {
                target[key] = value;
            }
        }

        /// <summary>
        /// Reads "itemCid" from the probe as a number, truncates it to int, and tests it against
        /// the aggregate tool id set.
        /// </summary>
        private static bool IsAggregateBattleToolSkillProbe(Dictionary<string, object>? probe)
        {
            int itemCid = (int)NumericPayloadValue(probe, "itemCid");
            return IsAggregateBattleToolCandidateItemCid(itemCid);
        }

        private static bool IsAggregateBattleToolCandidateItemCid(int itemCid)
        {
            return AggregateBattleToolItemCids.Contains(itemCid);
        }

        private static bool IsCategoryRevealBattleToolItemCid(int itemCid)
        {
            return CategoryRevealBattleToolItemCids.Contains(itemCid);
        }

        /// <summary>
        /// Picks the logged value for an aggregate tool, trying sources in a fixed order. Average
        /// items try a selected decimal candidate, then the integer anchor field, then an owner
        /// quality row. Diagnostic-only items return zero. All other items try the fixed value
        /// offset and then the resolved field. When nothing is plausible, the source is "missing"
        /// with a value of zero.
        /// </summary>
        private static AggregateBattleToolValueResult ResolveAggregateBattleToolValue(
            int itemCid,
            nint skillData,
            nint owner,
            int resolvedFieldValue,
            int resolvedFieldOffset)
        {
            // Owner quality rows are scanned only for average items. Every other item gets an
            // empty list, including the diagnostic-only id.
            List<Dictionary<string, object>> ownerQualityRows = IsAggregateBattleToolAverageItemCid(itemCid)
                ? ReadAggregateOwnerQualityRows(owner)
                : new List<Dictionary<string, object>>();
            // The diagnostic-only id reads no value at all. Callers must treat Value 0 here as
            // "not computed", not as a measured zero.
            if (IsAggregateBattleToolDiagnosticOnlyItemCid(itemCid)) {
                return new AggregateBattleToolValueResult {
                    Value = 0,
                    Offset = 0,
                    Source = "diagnostic_only",
                    ValueKind = "diagnostic_only",
                    OwnerQualityRows = ownerQualityRows,
                };
            }
            if (IsAggregateBattleToolAverageItemCid(itemCid)) {
                // The integer anchor both filters the decimal candidates and serves as the second
                // fallback. SafeReadInt32At turns an unreadable address into 0.
                int integerAnchor = SafeReadInt32At(skillData, AggregateBattleToolAverageValueOffset);
                List<Dictionary<string, object>> decimalCandidates =
                    ReadAggregateAverageDecimalCandidates(itemCid, skillData, owner, integerAnchor);
                Dictionary<string, object>? decimalCandidate =
                    SelectAggregateAverageDecimalCandidate(decimalCandidates, integerAnchor);
                // DecimalCandidateValue gives the chosen candidate's value. A result that is not
                // positive means no usable decimal, and resolution falls through to the integer
                // sources.
                double decimalValue = DecimalCandidateValue(decimalCandidate);
                string decimalSource = DecimalCandidateSource(decimalCandidate);
                if (decimalValue > 0) {
                    // The integer Value is rounded away from zero. For example, 2.5 gives 3 and
                    // 3.4 gives 3, while DecimalValue keeps the unrounded number.
                    return new AggregateBattleToolValueResult {
                        Value = (int)Math.Round(decimalValue, MidpointRounding.AwayFromZero),
                        Offset = 0,
                        Source = "skill_data_decimal",
                        DecimalValue = decimalValue,
                        DecimalSource = decimalSource,
                        ValueKind = "decimal_average",
                        OwnerQualityRows = ownerQualityRows,
                        DecimalCandidates = decimalCandidates,
                    };
                }
                // The anchor is judged with the general cell-count check. The owner-row fallback
                // below uses the average-specific check, which has the same range.
                if (IsPlausibleAggregateCellCount(integerAnchor)) {
                    return new AggregateBattleToolValueResult {
                        Value = integerAnchor,
                        Offset = AggregateBattleToolAverageValueOffset,
                        Source = "game_skill_data_offset_200",
                        ValueKind = "integer_average",
                        OwnerQualityRows = ownerQualityRows,
                        DecimalCandidates = decimalCandidates,
                    };
                }
                // Only reached when the decimal and the anchor both fail. ownerOffset reports
                // where in the owner object the chosen row's average was found.
                int ownerAverage = SelectAggregateOwnerAverageValue(itemCid, ownerQualityRows, out int ownerOffset);
                if (IsPlausibleAggregateAverageCellCount(ownerAverage)) {
                    return new AggregateBattleToolValueResult {
                        Value = ownerAverage,
                        Offset = ownerOffset,
                        Source = "owner_quality_row",
                        ValueKind = "integer_average",
                        OwnerOffset = ownerOffset,
                        OwnerQualityRows = ownerQualityRows,
                        DecimalCandidates = decimalCandidates,
                    };
                }
                return new AggregateBattleToolValueResult {
                    Value = 0,
                    Offset = 0,
                    Source = "missing",
                    ValueKind = "missing",
                    OwnerQualityRows = ownerQualityRows,
                    DecimalCandidates = decimalCandidates,
                };
            }

            // Non-average items first read the fixed value offset of the skill data. The resolved
            // field comes second and is used only if that read is not a plausible count.
            int fixedOffsetValue = SafeReadInt32At(skillData, AggregateBattleToolValueOffset);
            if (IsPlausibleAggregateCellCount(fixedOffsetValue)) {
                return new AggregateBattleToolValueResult {
                    Value = fixedOffsetValue,
                    Offset = AggregateBattleToolValueOffset,
                    Source = "game_skill_data_offset_88",
                    ValueKind = "integer",
                    OwnerQualityRows = ownerQualityRows,
                };
            }
            if (IsPlausibleAggregateCellCount(resolvedFieldValue)) {
                return new AggregateBattleToolValueResult {
                    Value = resolvedFieldValue,
                    Offset = resolvedFieldOffset,
                    Source = "game_skill_data_resolved_field",
                    ValueKind = "integer",
                    OwnerQualityRows = ownerQualityRows,
                };
            }
            return new AggregateBattleToolValueResult {
                Value = 0,
                Offset = 0,
                Source = "missing",
                ValueKind = "missing",
                OwnerQualityRows = ownerQualityRows,
            };
        }

        /// <summary>
        /// Items 100110 to 100114 inclusive are the average kind. They are the same ids mapped to
        /// quality keys below.
        /// </summary>
        private static bool IsAggregateBattleToolAverageItemCid(int itemCid)
        {
            return itemCid >= 100110 && itemCid <= 100114;
        }

        private static bool IsAggregateBattleToolDiagnosticOnlyItemCid(int itemCid)
        {
            return itemCid == 100121;
        }

        /// <summary>
        /// Maps each average item to the quality values whose owner rows it accepts. Item 100110
        /// accepts two qualities, 1 and 2, and any other id accepts none.
        /// </summary>
        private static int[] AggregateBattleToolAverageQualityKeys(int itemCid)
        {
            return itemCid switch {
                100110 => new[] { 1, 2 },
                100111 => new[] { 3 },
                100112 => new[] { 4 },
                100113 => new[] { 5 },
                100114 => new[] { 6 },
                _ => Array.Empty<int>(),
            };
        }

        /// <summary>
        /// Returns the average from the first owner row, in scan order, whose quality matches the
        /// item and whose average passes the plausibility check. For example, for item 100111 the
        /// rows (quality 2, avg 5) and (quality 3, avg 4 at offset 64) give 4 and ownerOffset 64,
        /// provided 4 passes that check.
        /// </summary>
        private static int SelectAggregateOwnerAverageValue(
            int itemCid,
            List<Dictionary<string, object>>? ownerQualityRows,
            out int ownerOffset)
        {
            ownerOffset = 0;
            int[] acceptedQualities = AggregateBattleToolAverageQualityKeys(itemCid);
            // With no accepted qualities or no rows, this returns 0 with ownerOffset 0. The caller
            // rejects that through the same plausibility check.
            if (acceptedQualities.Length == 0 || ownerQualityRows == null || ownerQualityRows.Count == 0) {
                return 0;
            }
            foreach (Dictionary<string, object> row in ownerQualityRows) {
                int quality = (int)NumericPayloadValue(row, "quality");
                int average = (int)NumericPayloadValue(row, "averageValue");
                if (!acceptedQualities.Contains(quality) || !IsPlausibleAggregateAverageCellCount(average)) {
                    continue;
                }
                ownerOffset = (int)NumericPayloadValue(row, "averageOffset");
                return average;
            }
            return 0;
        }

        /// <summary>
        /// Scans the owner object in 4-byte steps for 16-byte records of this shape: an average at
        /// +0, the marker -1 at +4, and a quality from 1 to 6 at +0xc. Each match becomes a row
        /// that records all three offsets.
        /// </summary>
        private static List<Dictionary<string, object>> ReadAggregateOwnerQualityRows(nint owner)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            // The entry check probes at most the first 16 bytes. This lets a short scan size still
            // reject an unreadable owner without asking for more than it will read.
            if (!IsPlausiblePointer(owner) || !IsReadablePointer(owner, Math.Min(AggregateBattleToolOwnerScanBytes, 0x10))) {
                return rows;
            }
            HashSet<string> seen = new HashSet<string>();
            // Each step needs a full 16-byte window, so the last start offset is the scan size
            // minus 16.
            for (int offset = 0; offset + 0x10 <= AggregateBattleToolOwnerScanBytes; offset += 4) {
                try {
                    // The scan stops at the first unreadable window instead of skipping it. Rows
                    // beyond an unmapped gap are never reported.
                    if (!IsReadablePointer(owner, offset + 0x10)) {
                        break;
                    }
                    int averageValue = ReadInt32At(owner, offset);
                    int marker = ReadInt32At(owner, offset + 4);
                    int quality = ReadInt32At(owner, offset + 0xc);
                    // The -1 marker is the main filter. A plausible value and a valid quality
                    // without the marker next to them are not taken as a row.
                    if (marker != -1 || !IsPlausibleAggregateAverageCellCount(averageValue) || quality < 1 || quality > 6) {
                        continue;
                    }
                    string key = offset + ":" + averageValue + ":" + quality;
                    if (!seen.Add(key)) {
                        continue;
                    }
                    rows.Add(new Dictionary<string, object> {
                        ["averageOffset"] = offset,
                        ["averageValue"] = averageValue,
                        ["markerOffset"] = offset + 4,
                        ["marker"] = marker,
                        ["qualityOffset"] = offset + 0xc,
                        ["quality"] = quality,
                    });
                } catch {
                    // Any read fault ends the scan, and the rows found so far are still returned.
                    break;
                }
            }
            return rows;
        }

        /// <summary>
        /// Collects the raw values at both fixed skill-data offsets and the resolved field for the
        /// log, whichever source was chosen. When a result is given, it adds the selection details
        /// and the full candidate and row lists.
        /// </summary>
        private static Dictionary<string, object> AggregateBattleToolCandidateOffsets(
            nint skillData,
            int resolvedFieldValue,
            int resolvedFieldOffset,
            AggregateBattleToolValueResult? valueResult)
        {
            Dictionary<string, object> candidates = new Dictionary<string, object> {
                ["offset88"] = SafeReadInt32At(skillData, AggregateBattleToolValueOffset),
                ["offset200"] = SafeReadInt32At(skillData, AggregateBattleToolAverageValueOffset),
                ["resolvedFieldOffset"] = resolvedFieldOffset,
                ["resolvedFieldValue"] = resolvedFieldValue,
            };
            // The lists are cast to object lists so they can be placed in the payload alongside
            // the other values.
            if (valueResult != null) {
                candidates["selectedSource"] = valueResult.Source ?? "missing";
                candidates["selectedValueKind"] = valueResult.ValueKind ?? "";
                candidates["selectedDecimalValue"] = valueResult.DecimalValue;
                candidates["selectedDecimalSource"] = valueResult.DecimalSource ?? "";
                candidates["decimalCandidates"] =
                    valueResult.DecimalCandidates.Cast<object>().ToList();
                candidates["ownerAverageOffset"] = valueResult.OwnerOffset;
                candidates["ownerQualityRows"] =
                    valueResult.OwnerQualityRows.Cast<object>().ToList();
            }
            return candidates;
        }

        /// <summary>
        /// Returns 0 when the read throws. A genuine zero in memory and a failed read therefore log
        /// the same value.
        /// </summary>
        private static int SafeReadInt32At(nint pointer, int offset)
        {
            try {
                return ReadInt32At(pointer, offset);
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Gathers decimal readings that might hold an item's average. Skill data is always scanned
        /// and can supply selectable values. The owner object is scanned only when primitive
        /// diagnostics are enabled, and its values are never selectable.
        /// </summary>
        private static List<Dictionary<string, object>> ReadAggregateAverageDecimalCandidates(
            int itemCid,
            nint skillData,
            nint owner,
            int integerAnchor)
        {
            List<Dictionary<string, object>> candidates = new List<Dictionary<string, object>>();
            if (!IsAggregateBattleToolAverageItemCid(itemCid)) {
                return candidates;
            }

            // Only the first 0xe0 bytes of skill data are scanned. Scaled integers are logged
            // there as diagnostics only, while floats, doubles and decimal text can be selected.
            AddAggregateAverageDecimalCandidates(candidates, "skillData", skillData, 0xe0, integerAnchor, false, true);
            AddAggregateAverageStringCandidates(candidates, "skillData", skillData, 0xe0, integerAnchor, true);

            if (IsAggregatePrimitiveDiagnosticsEnabled()) {
                AddAggregateAverageDecimalCandidates(candidates, "owner", owner, AggregateBattleToolOwnerScanBytes, integerAnchor, false, false);
                AddAggregateAverageStringCandidates(candidates, "owner", owner, AggregateBattleToolOwnerScanBytes, integerAnchor, false);
            }
            return candidates;
        }

        /// <summary>
        /// Scans a memory block and offers each aligned 4-byte slot as a float and as an int, then
        /// each 8-byte window as a double. Which readings may be selected depends on the two flags.
        /// </summary>
        private static void AddAggregateAverageDecimalCandidates(
            List<Dictionary<string, object>> candidates,
            string source,
            nint pointer,
            int bytes,
            int integerAnchor,
            bool allowScaledSelection,
            bool selectablePrimitiveValues)
        {
            // Bails out on an implausible pointer, a size of zero or less, or an unreadable first
            // 16 bytes.
            if (!IsPlausiblePointer(pointer) || bytes <= 0 || !IsReadablePointer(pointer, Math.Min(bytes, 0x10))) {
                return;
            }
            // The first pass advances 4 bytes at a time, so every slot is tried both as a float
            // and as an int.
            for (int offset = 0; offset + 4 <= bytes; offset += 4) {
                try {
                    if (!IsReadablePointer(pointer, offset + 4)) {
                        break;
                    }
                    float floatValue = SafeReadSingleAt(pointer, offset);
                    TryAddAggregateAverageDecimalCandidate(
                        candidates,
                        source,
                        "float32",
                        offset,
                        floatValue,
                        floatValue,
                        integerAnchor,
                        selectablePrimitiveValues);

                    // The same 4 bytes are also read as an int, which allows fixed-point storage.
                    // For example, a raw 375 gives 3.75 under the ×100 reading and 0.375 under the
                    // ×1000 reading.
                    int scaledInt = ReadInt32At(pointer, offset);
                    if (allowScaledSelection) {
                        TryAddAggregateAverageDecimalCandidate(
                            candidates,
                            source,
                            "int32_x100",
                            offset,
                            scaledInt / 100.0,
                            scaledInt,
                            integerAnchor,
                            true);
                        TryAddAggregateAverageDecimalCandidate(
                            candidates,
                            source,
                            "int32_x1000",
                            offset,
                            scaledInt / 1000.0,
                            scaledInt,
                            integerAnchor,
                            true);
                    } else if (scaledInt > 0) {
                        // When scaled selection is off, only positive ints are logged, and only
                        // under the ×100 reading, always marked not selectable.
                        TryAddAggregateAverageDecimalCandidate(
                            candidates,
                            source,
                            "int32_x100_diagnostic",
                            offset,
                            scaledInt / 100.0,
                            scaledInt,
                            integerAnchor,
                            false);
                    }
                } catch {
                    break;
                }
            }

            // Doubles are also tried every 4 bytes, not every 8, so windows that overlap or are
            // not 8-byte aligned are read too.
            for (int offset = 0; offset + 8 <= bytes; offset += 4) {
                try {
                    if (!IsReadablePointer(pointer, offset + 8)) {
                        break;
                    }
                    double doubleValue = SafeReadDoubleAt(pointer, offset);
                    TryAddAggregateAverageDecimalCandidate(
                        candidates,
                        source,
                        "double",
                        offset,
                        doubleValue,
                        doubleValue,
                        integerAnchor,
                        selectablePrimitiveValues);
                } catch {
                    break;
                }
            }
        }

        /// <summary>
        /// Pulls decimal numbers out of managed string fields found in the block. The number of
        /// samples is capped at 32.
        /// </summary>
        private static void AddAggregateAverageStringCandidates(
            List<Dictionary<string, object>> candidates,
            string source,
            nint pointer,
            int bytes,
            int integerAnchor,
            bool selectable)
        {
            foreach (Dictionary<string, object> sample in ReadManagedStringFieldSamples(pointer, bytes, 32)) {
                string text = Convert.ToString(sample.TryGetValue("value", out object? value) ? value : "");
                if (string.IsNullOrEmpty(text)) {
                    continue;
                }
                // The fractional group is not optional, so only numbers with a decimal point
                // match. For example, "avg 3.75 of 4" yields 3.75 but not 4.
                foreach (Match match in Regex.Matches(text, @"\d+(?:\.\d+)")) {
                    if (!double.TryParse(
                            match.Value,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out double parsed)) {
                        continue;
                    }
                    // The offset comes from the string field, and raw keeps the exact matched
                    // text.
                    TryAddAggregateAverageDecimalCandidate(
                        candidates,
                        source,
                        "string_decimal",
                        (int)NumericPayloadValue(sample, "offset"),
                        parsed,
                        match.Value,
                        integerAnchor,
                        selectable);
                }
            }
        }

        /// <summary>
        /// Adds one candidate if it is plausible, agrees with the anchor, and has not been seen
        /// before. When the anchor is above zero, readings that don't match it are dropped
        /// entirely; when it is zero or negative they are kept but marked.
        /// </summary>
        private static void TryAddAggregateAverageDecimalCandidate(
            List<Dictionary<string, object>> candidates,
            string source,
            string valueType,
            int offset,
            double value,
            object raw,
            int integerAnchor,
            bool selectable)
        {
            if (!IsPlausibleAggregateAverageDecimalValue(value)) {
                return;
            }
            bool anchored = AggregateAverageDecimalMatchesAnchor(value, integerAnchor);
            if (!anchored && integerAnchor > 0) {
                return;
            }
            // The duplicate key joins source, type, offset and the value rounded to four places.
            // Two readings such as 3.75 and 3.750001 at the same slot therefore count as one, for
            // example "skillData:float32:16:3.75".
            string key = $"{source}:{valueType}:{offset}:{value.ToString("0.####", CultureInfo.InvariantCulture)}";
            // The duplicate check is a linear search over the candidates already added.
            if (candidates.Any(candidate => string.Equals(candidate.TryGetValue("key", out object? existingKey)
                ? Convert.ToString(existingKey)
                : "", key, StringComparison.Ordinal))) {
                return;
            }
            // A candidate is selectable only if its caller allowed it and it matched the anchor.
            // So without a positive anchor, the candidates that were kept are selectable only
            // where AggregateAverageDecimalMatchesAnchor accepted them.
            candidates.Add(new Dictionary<string, object> {
                ["key"] = key,
                ["source"] = source ?? "",
                ["offset"] = offset,
                ["valueType"] = valueType ?? "",
                ["value"] = Math.Round(value, 4),
                ["raw"] = raw,
                ["integerAnchor"] = integerAnchor,
                ["anchored"] = anchored,
                ["selectable"] = selectable && anchored,
            });
        }

        /// <summary>
        /// Replacement for WareHouseData.AddItem. It probes the grid item before the original and
        /// the warehouse's accepted items after it, and logs one entry per call.
        /// </summary>
        private static void WarehouseAddItemHook(nint instance, nint arg0, nint method)
        {
            Dictionary<string, object>? payload = null;
            try {
                payload = new Dictionary<string, object> {
                    ["target"] = "warehouse_add_item",
                    ["methodName"] = "AddItem",
                    ["hookMode"] = "method_entry_detour",
                    ["instance"] = PtrString(instance),
                    ["arg0"] = PtrString(arg0),
                    ["methodArg"] = PtrString(method),
                    ["instanceClass"] = TryReadObjectClassName(instance) ?? "",
                    ["arg0Class"] = TryReadObjectClassName(arg0) ?? "",
                    ["battleGridItemProbe"] = TryReadBattleGridItemProbe(arg0) ?? new Dictionary<string, object?> {
                        ["accepted"] = false,
                        ["rejectReason"] = "arg0_pointer_missing",
                        ["address"] = PtrString(arg0),
                    },
                };
                AddPointerDiagnostics(payload, instance, arg0, method);
            } catch (Exception exc) {
                payload = null;
                WriteJson("probe_error", new Dictionary<string, object> {
                    ["code"] = "warehouse_add_item_hook_error",
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }
            _instance?._warehouseAddItemOriginal?.Invoke(instance, arg0, method);
            if (payload == null) {
                return;
            }
            try {
                List<Dictionary<string, object?>> itemsAfter = FindBattleGridItemCandidates(instance, AggregateBattleToolOwnerScanBytes);
                payload["warehouseItemCountAfter"] = itemsAfter.Count;
                payload["warehouseItemsAfter"] = itemsAfter;
                WriteJson("probe_target_hit", payload);
            } catch (Exception exc) {
                WriteJson("probe_error", new Dictionary<string, object> {
                    ["code"] = "warehouse_add_item_hook_error",
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }
        }

        /// <summary>
        /// Replacement for Battle_Handler.DealSkillData. It reads the handler context and the skill
        /// probe before the original and logs them under the same gate as the Harmony prefix.
        /// </summary>
        private static void DealSkillDataHook(nint instance, nint arg0, nint method)
        {
            try {
                bool contextAccepted = TryRememberAndWriteBattleHandlerContext(
                    new BattleHandlerSelection {
                        Timing = "native_before_original",
                        Source = "native_method_instance",
                        HandlerThis = instance,
                    },
                    "deal_skill_data_native",
                    out Dictionary<string, object>? handlerContext);
                Dictionary<string, object> payload = new Dictionary<string, object> {
                    ["target"] = "deal_skill_data",
                    ["methodName"] = "DealSkillData",
                    ["hookMode"] = "method_entry_detour",
                    ["instance"] = PtrString(instance),
                    ["arg0"] = PtrString(arg0),
                    ["methodArg"] = PtrString(method),
                    ["handlerContextAccepted"] = contextAccepted,
                    ["instanceClass"] = TryReadObjectClassName(instance) ?? "",
                    ["arg0Class"] = TryReadObjectClassName(arg0) ?? "",
                };
                AddHandlerContextFields(payload, handlerContext, contextAccepted);
                AddPointerDiagnostics(payload, instance, arg0, method);
                if (AddGameSkillDataProbeFields(payload, TryReadGameSkillDataProbe(arg0, instance), instance, "native_instance", arg0)) {
                    WriteJson("probe_target_hit", payload);
                }
            } catch (Exception exc) {
                WriteJson("probe_error", new Dictionary<string, object> {
                    ["code"] = "deal_skill_data_hook_error",
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }
            _instance?._dealSkillDataOriginal?.Invoke(instance, arg0, method);
        }

        /// <summary>
        /// Replacement for DealSkillDataAsync's state-machine MoveNext. The handler is captured from
        /// the state machine before and after the original, each accepted capture is remembered,
        /// and one capture is chosen for the entry, which follows the DealSkillData gate.
        /// </summary>
        private static void DealSkillMoveNextHook(nint stateMachine, nint method)
        {
            ResolvedRuntimeMethod? resolved = ResolveRuntimeMethod("deal_skill_data_async_movenext");
            int skillDataOffset = resolved?.SkillDataFieldOffset ?? -1;
            int thisOffset = resolved?.ThisFieldOffset ?? -1;
            nint skillData = IntPtr.Zero;
            BattleHandlerSelection before = BattleHandlerSelection.Missing();
            bool beforeAccepted = false;
            Dictionary<string, object>? beforeContext = null;
            try {
                skillData = ReadIntPtrFieldSafe(stateMachine, skillDataOffset);
                before = CaptureBattleHandlerSelectionSafe(stateMachine, thisOffset, "movenext_before_original");
                beforeAccepted = TryRememberAndWriteBattleHandlerContext(before, "movenext_before_original", out beforeContext);
            } catch (Exception exc) {
                WriteJson("probe_error", new Dictionary<string, object> {
                    ["code"] = "deal_skill_movenext_hook_error",
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }
            _instance?._dealSkillMoveNextOriginal?.Invoke(stateMachine, method);
            try {
                BattleHandlerSelection after = CaptureBattleHandlerSelectionSafe(stateMachine, thisOffset, "movenext_after_original");
                bool afterAccepted = TryRememberAndWriteBattleHandlerContext(after, "movenext_after_original", out Dictionary<string, object>? afterContext);
                BattleHandlerSelection selection = SelectBattleHandlerSelection(before, beforeAccepted, after, afterAccepted);
                Dictionary<string, object>? handlerContext = ReferenceEquals(selection, before) ? beforeContext : afterContext;
                bool contextAccepted = ReferenceEquals(selection, before) ? beforeAccepted : afterAccepted;
                Dictionary<string, object> payload = new Dictionary<string, object> {
                    ["target"] = "deal_skill_data_async_movenext",
                    ["methodName"] = "MoveNext",
                    ["hookMode"] = "state_machine_movenext_detour",
                    ["stateMachine"] = PtrString(stateMachine),
                    ["stateMachineClass"] = TryReadObjectClassName(stateMachine) ?? "",
                    ["methodArg"] = PtrString(method),
                    ["arg0"] = PtrString(skillData),
                    ["arg0Class"] = TryReadObjectClassName(skillData) ?? "",
                    ["skillDataFieldOffset"] = skillDataOffset,
                    ["thisFieldOffset"] = thisOffset,
                    ["handlerSelectionTiming"] = selection.Timing,
                    ["handlerSelectionSource"] = selection.Source,
                    ["handlerThis"] = PtrString(selection.HandlerThis),
                    ["declaredHandlerThis"] = PtrString(selection.DeclaredHandlerThis),
                    ["scannedHandlerThis"] = PtrString(selection.ScannedHandlerThis),
                    ["handlerFieldCandidates"] = selection.FieldCandidates,
                    ["handlerContextAccepted"] = contextAccepted,
                };
                AddHandlerContextFields(payload, handlerContext, contextAccepted);
                if (AddGameSkillDataProbeFields(payload, TryReadGameSkillDataProbe(skillData, selection.HandlerThis), selection.HandlerThis, "state_machine_handler", skillData)) {
                    WriteJson("probe_target_hit", payload);
                }
            } catch (Exception exc) {
                WriteJson("probe_error", new Dictionary<string, object> {
                    ["code"] = "deal_skill_movenext_hook_error",
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }
        }

        /// <summary>
        /// Diagnostic replacement for EnterRound's state-machine MoveNext. It reads the room and map
        /// the round is entered with, runs the original, and logs the handler's map fields as they
        /// stand afterwards. The handler is read but not cached.
        /// </summary>
        private static void EnterRoundMoveNextHook(nint stateMachine, nint method)
        {
            ResolvedRuntimeMethod? resolved = ResolveRuntimeMethod("enter_round_movenext");
            int roomId = 0;
            int mapId = 0;
            try {
                roomId = ReadInt32FieldSafe(stateMachine, resolved?.RoomIdFieldOffset ?? -1);
                mapId = ReadInt32FieldSafe(stateMachine, resolved?.MapIdFieldOffset ?? -1);
            } catch (Exception exc) {
                WriteJson("probe_error", new Dictionary<string, object> {
                    ["code"] = "enter_round_movenext_hook_error",
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }
            _instance?._enterRoundMoveNextOriginal?.Invoke(stateMachine, method);
            try {
                BattleHandlerSelection selection = CaptureBattleHandlerSelectionSafe(stateMachine, resolved?.ThisFieldOffset ?? -1, "enter_round_after_original");
                Dictionary<string, object>? handlerContext = TryReadBattleHandlerContextProbe(selection.HandlerThis);
                Dictionary<string, object> payload = new Dictionary<string, object> {
                    ["target"] = "enter_round_movenext",
                    ["methodName"] = "MoveNext",
                    ["hookMode"] = "enter_round_movenext_diagnostic_detour",
                    ["diagnosticOnly"] = true,
                    ["stateMachine"] = PtrString(stateMachine),
                    ["stateMachineClass"] = TryReadObjectClassName(stateMachine) ?? "",
                    ["roomId"] = roomId,
                    ["mapId"] = mapId,
                    ["handlerThis"] = PtrString(selection.HandlerThis),
                    ["handlerSelectionSource"] = selection.Source,
                };
                if (handlerContext != null) {
                    payload["handlerContext"] = handlerContext;
                    CopyContextField(handlerContext, payload, "nativeChosenMapId", "nativeChosenMapId");
                    CopyContextField(handlerContext, payload, "nativeGameMapId", "nativeGameMapId");
                    CopyContextField(handlerContext, payload, "nativeGameMatchMapId", "nativeGameMatchMapId");
                    CopyContextField(handlerContext, payload, "mapFieldDisagreement", "mapFieldDisagreement");
                }
                Plugin? plugin = _instance;
                if (plugin != null) {
                    plugin._lastEnterRoundMapEmitMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                WriteJson("probe_target_hit", payload);
            } catch (Exception exc) {
                WriteJson("probe_error", new Dictionary<string, object> {
                    ["code"] = "enter_round_movenext_hook_error",
                    ["message"] = exc.GetType().Name + ": " + exc.Message,
                });
            }
        }

        /// <summary>
        /// Nests a handler context in a hit payload and, when it was accepted, promotes its map,
        /// room and round fields to the top level, as the Harmony prefixes do.
        /// </summary>
        private static void AddHandlerContextFields(Dictionary<string, object> payload, Dictionary<string, object>? handlerContext, bool accepted)
        {
            if (handlerContext == null) {
                return;
            }
            payload["handlerContext"] = handlerContext;
            if (!accepted) {
                return;
            }
            CopyContextField(handlerContext, payload, "mapId", "runtimeMapId");
            CopyContextField(handlerContext, payload, "nativeChosenMapId", "nativeChosenMapId");
            CopyContextField(handlerContext, payload, "nativeGameMapId", "nativeGameMapId");
            CopyContextField(handlerContext, payload, "nativeGameMatchMapId", "nativeGameMatchMapId");
            CopyContextField(handlerContext, payload, "mapFieldDisagreement", "mapFieldDisagreement");
            CopyContextField(handlerContext, payload, "roomUid", "roomUid");
            CopyContextField(handlerContext, payload, "curGameUid", "curGameUid");
            CopyContextField(handlerContext, payload, "roundNum", "runtimeRound");
            CopyContextField(handlerContext, payload, "curRound", "runtimeCurRound");
        }
    }
}
