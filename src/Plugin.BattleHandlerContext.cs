/*
 * Tracks the game's battle handler object in native memory and emits JSON context events about its
 * map, round and match identifiers. A handler pointer is captured from a state machine before and
 * after the original call, one capture is chosen, and its context is read; only an accepted
 * context causes the pointer to be cached and a snapshot written. All cached handler state lives
 * on the single plugin instance and is read and written under the shared Sync lock, while native
 * reads and JSON writing happen outside it. Snapshots are skipped when their signature repeats
 * within 4 seconds, unless a map is seen for the first time. A separate path reads map and hero
 * ids from static fields, and an opt-in diagnostic scan ranks static fields across runtime images
 * by a context score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using MonoMod.RuntimeDetour;

namespace BidKingVisibleProbe;

public sealed partial class Plugin : BasePlugin
{
    /// <summary>
    /// Caches a handler pointer on the instance. When the pointer changes, the dedupe signature is
    /// cleared so the next snapshot is not suppressed as a repeat of the old handler. The
    /// remembered time restarts at now, the active time drops to 0 and the status falls back to
    /// "inactive" until a snapshot classifies the new handler.
    /// </summary>
    private static void RememberBattleHandlerThis(IntPtr handler, string reason = "")
    {
        // Implausible pointers are ignored, so a bad read never replaces a usable cached handler.
        if (!IsPlausiblePointer(handler))
        {
            return;
        }

        // _instance is read once into a local so the null check and the later writes use the same
        // object.
        var plugin = _instance;
        if (plugin is null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (Sync)
        {
            if (plugin._lastBattleHandlerThis != handler)
            {
                plugin._lastBattleHandlerContextSignature = "";
                plugin._lastBattleHandlerRememberedAtMs = now;
                plugin._lastBattleHandlerActiveAtMs = 0;
                plugin._lastBattleHandlerCacheStatus = "inactive";
                // The first-seen reason is written once and never reset here, so it keeps the
                // reason for the first handler even after later handler changes; a blank reason is
                // stored as "unknown".
                if (string.IsNullOrEmpty(plugin._firstBattleHandlerSeenReason))
                {
                    plugin._firstBattleHandlerSeenReason = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason;
                }
            }
            else if (plugin._lastBattleHandlerRememberedAtMs <= 0)
            {
                // Same pointer but no timestamp yet: only the missing timestamp and reason are
                // filled, and the status and active time are kept.
                plugin._lastBattleHandlerRememberedAtMs = now;
                if (string.IsNullOrEmpty(plugin._firstBattleHandlerSeenReason))
                {
                    plugin._firstBattleHandlerSeenReason = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason;
                }
            }

            // Assigned last so the comparison above still sees the previous pointer.
            plugin._lastBattleHandlerThis = handler;
        }
    }

    /// <summary>
    /// Returns the status stored by the last snapshot. An implausible cached pointer forces and
    /// stores "missing", and an empty stored status reads as "inactive".
    /// </summary>
    private static string CachedBattleHandlerStatus()
    {
        var plugin = _instance;
        if (plugin is null)
        {
            return "missing";
        }

        lock (Sync)
        {
            if (!IsPlausiblePointer(plugin._lastBattleHandlerThis))
            {
                plugin._lastBattleHandlerCacheStatus = "missing";
                return "missing";
            }

            return string.IsNullOrEmpty(plugin._lastBattleHandlerCacheStatus) ? "inactive" : plugin._lastBattleHandlerCacheStatus;
        }
    }

    /// <summary>
    /// "stale" wins; otherwise the state is "first_seen" until a snapshot has stamped the handler
    /// active, then "cached". The snapshot method computes its own pointer state rather than
    /// calling this.
    /// </summary>
    private static string CachedBattleHandlerPointerState()
    {
        var plugin = _instance;
        if (plugin is null)
        {
            return "missing";
        }

        lock (Sync)
        {
            if (!IsPlausiblePointer(plugin._lastBattleHandlerThis))
            {
                return "missing";
            }

            if (string.Equals(plugin._lastBattleHandlerCacheStatus, "stale", StringComparison.OrdinalIgnoreCase))
            {
                return "stale";
            }

            return plugin._lastBattleHandlerActiveAtMs <= 0
                ? "first_seen"
                : "cached";
        }
    }

    /// <summary>
    /// Returns an empty string rather than null when no instance or reason exists.
    /// </summary>
    private static string FirstBattleHandlerSeenReason()
    {
        var plugin = _instance;
        if (plugin is null)
        {
            return "";
        }

        lock (Sync)
        {
            return plugin._firstBattleHandlerSeenReason ?? "";
        }
    }

    /// <summary>
    /// Decides whether a 45-second discovery window is still open. The window starts at the first
    /// non-active query and closes on "active". Example: the first non-active call at t=1000 opens
    /// it, a call at 46000 gives 45000 and returns true, and one at 46001 returns false until an
    /// active status resets the start to 0.
    /// </summary>
    private static bool ShouldUseBattleHandlerBurstDiscovery(string status)
    {
        var plugin = _instance;
        if (plugin is null)
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (Sync)
        {
            if (string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
            {
                plugin._battleHandlerDiscoveryBurstStartedMs = 0;
                return false;
            }

            if (plugin._battleHandlerDiscoveryBurstStartedMs <= 0)
            {
                plugin._battleHandlerDiscoveryBurstStartedMs = now;
            }

            return now - plugin._battleHandlerDiscoveryBurstStartedMs <= BattleHandlerBurstScanWindowMs;
        }
    }

    /// <summary>
    /// Scopes the key by game uid when one is known, otherwise by handler address. For example, uid
    /// " abc " and map 1234 give "game:abc:map:1234". A non-positive map id returns "", which turns
    /// off first-seen tracking for that snapshot.
    /// </summary>
    private static string NativeMapFirstSeenKey(IntPtr handler, string curGameUid, long gameMapId)
    {
        if (gameMapId <= 0)
        {
            return "";
        }

        var scope = string.IsNullOrWhiteSpace(curGameUid)
            ? "handler:" + PtrString(handler)
            : "game:" + curGameUid.Trim();
        return $"{scope}:map:{gameMapId}";
    }

    /// <summary>
    /// Only these three reasons pass through unchanged; every other reason, including "heartbeat",
    /// is recorded as "heartbeat_cached".
    /// </summary>
    private static string NormalizeNativeMapFirstSeenReason(string reason)
    {
        return string.Equals(reason, "movenext_before_original", StringComparison.Ordinal)
            || string.Equals(reason, "movenext_after_original", StringComparison.Ordinal)
            || string.Equals(reason, "safe_object_graph_scan", StringComparison.Ordinal)
            ? reason
            : "heartbeat_cached";
    }

    /// <summary>
    /// Returns "missing" unless the context has a bool "accepted" set to true. "active" needs
    /// isInBattle true and a positive gameMapId or mapId. "stale" needs isInBattle explicitly
    /// false, both uids empty and an age of at least 45000 ms.
    /// </summary>
    private static string DetermineBattleHandlerCacheStatus(
        Dictionary<string, object?>? context,
        long now,
        long rememberedAtMs,
        long activeAtMs)
    {
        if (context is null
            || !context.TryGetValue("accepted", out var acceptedValue)
            || acceptedValue is not bool accepted
            || !accepted)
        {
            return "missing";
        }

        var gameMapId = NumericPayloadValue(context, "gameMapId");
        var mapId = NumericPayloadValue(context, "mapId");
        // A missing key or null value becomes "" so the emptiness checks below treat both the
        // same.
        var roomUid = Convert.ToString(context.TryGetValue("roomUid", out var roomUidValue) ? roomUidValue : "") ?? "";
        var curGameUid = Convert.ToString(context.TryGetValue("curGameUid", out var curGameUidValue) ? curGameUidValue : "") ?? "";
        var isInBattle = context.TryGetValue("isInBattle", out var isInBattleValue) && isInBattleValue is bool value
            ? value
            : (bool?)null;

        if (isInBattle == true && (gameMapId > 0 || mapId > 0))
        {
            return "active";
        }

        // Age is measured from the last active time, or from the remembered time if the handler
        // was never active. Example: remembered at 10000 and now 60000 gives 50000, which can be
        // stale; if it was active at 30000 the age is 30000 and the result is "inactive". If both
        // times are 0 the age is 0, so the result can never be stale.
        var referenceAtMs = activeAtMs > 0 ? activeAtMs : rememberedAtMs;
        var handlerAgeMs = referenceAtMs > 0 ? now - referenceAtMs : 0;
        if (isInBattle == false && string.IsNullOrEmpty(roomUid) && string.IsNullOrEmpty(curGameUid) && handlerAgeMs >= BattleHandlerInactiveStaleMs)
        {
            return "stale";
        }

        return "inactive";
    }

    /// <summary>
    /// Looks up a resolved method under the lock; returns null when the key is absent or there is
    /// no instance.
    /// </summary>
    private static ResolvedRuntimeMethod? ResolveRuntimeMethod(string key)
    {
        var plugin = _instance;
        if (plugin is null)
        {
            return null;
        }

        lock (Sync)
        {
            plugin._resolvedRuntimeMethods.TryGetValue(key, out var method);
            return method;
        }
    }

    /// <summary>
    /// Builds a handler candidate from a state machine. It reads the pointer at thisOffset and also
    /// scans the object's fields for "Battle_Handler" pointers, limited to
    /// AggregateBattleToolOwnerScanBytes. The scanned pointer is preferred. The declared one is
    /// used only when its class name contains "Battle_Handler". Any exception is logged as
    /// probe_error and yields Missing().
    /// </summary>
    private static BattleHandlerSelection CaptureBattleHandlerSelectionSafe(IntPtr stateMachine, int thisOffset, string timing)
    {
        try
        {
            var declaredHandlerThis = ReadIntPtrFieldSafe(stateMachine, thisOffset);
            var fieldCandidates = FindObjectFieldPointerCandidates(stateMachine, "Battle_Handler", AggregateBattleToolOwnerScanBytes);
            var firstFieldCandidate = fieldCandidates.FirstOrDefault();
            var scannedHandlerThis = firstFieldCandidate is null
                ? IntPtr.Zero
                : ParsePtrString(Convert.ToString(firstFieldCandidate["value"]));
            var declaredClassName = TryReadObjectClassName(declaredHandlerThis) ?? "";
            var declaredHandlerLooksUseful = IsPlausiblePointer(declaredHandlerThis)
                && declaredClassName.IndexOf("Battle_Handler", StringComparison.OrdinalIgnoreCase) >= 0;
            var handlerThis = IsPlausiblePointer(scannedHandlerThis)
                ? scannedHandlerThis
                : (declaredHandlerLooksUseful ? declaredHandlerThis : IntPtr.Zero);
            var source = IsPlausiblePointer(scannedHandlerThis)
                ? "state_machine_field_scan"
                : (declaredHandlerLooksUseful ? "declared_field_offset" : "missing");

            // Timing is replaced with "missing" when neither source produced a plausible pointer,
            // so callers can tell an empty capture from a timed one.
            return new BattleHandlerSelection
            {
                Timing = IsPlausiblePointer(handlerThis) ? timing : "missing",
                Source = source,
                HandlerThis = handlerThis,
                DeclaredHandlerThis = declaredHandlerThis,
                ScannedHandlerThis = scannedHandlerThis,
                FieldCandidates = fieldCandidates,
            };
        }
        catch (Exception ex)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "battle_handler_selection_failed",
                ["timing"] = timing,
                ["message"] = ex.GetType().Name + ": " + ex.Message,
            });
            return BattleHandlerSelection.Missing();
        }
    }

    /// <summary>
    /// Chooses between the two captures. An accepted capture wins, with the before-original capture
    /// ahead of the after-original one. Otherwise any capture with a plausible pointer is used,
    /// again before first, and if none has one the result is Missing().
    /// </summary>
    private static BattleHandlerSelection SelectBattleHandlerSelection(
        BattleHandlerSelection beforeOriginal,
        bool beforeOriginalAccepted,
        BattleHandlerSelection afterOriginal,
        bool afterOriginalAccepted)
    {
        if (beforeOriginalAccepted)
        {
            return beforeOriginal;
        }

        if (afterOriginalAccepted)
        {
            return afterOriginal;
        }

        if (beforeOriginal is not null && IsPlausiblePointer(beforeOriginal.HandlerThis))
        {
            return beforeOriginal;
        }

        if (afterOriginal is not null && IsPlausiblePointer(afterOriginal.HandlerThis))
        {
            return afterOriginal;
        }

        return BattleHandlerSelection.Missing();
    }

    /// <summary>
    /// Reads the context at the selected pointer and, only when it is accepted, caches the pointer
    /// and writes a snapshot. The context is returned through the out parameter even when it is
    /// rejected, so the caller can inspect it. It stays null when the selection has no usable
    /// pointer.
    /// </summary>
    private static bool TryRememberAndWriteBattleHandlerContext(
        BattleHandlerSelection selection,
        string reason,
        out Dictionary<string, object?>? context)
    {
        context = null;
        if (selection is null || !IsPlausiblePointer(selection.HandlerThis))
        {
            return false;
        }

        try
        {
            context = TryReadBattleHandlerContextProbe(selection.HandlerThis);
            var accepted = context is not null
                && context.TryGetValue("accepted", out var acceptedValue)
                && acceptedValue is bool acceptedBool
                && acceptedBool;
            if (!accepted)
            {
                return false;
            }

            // The pointer must be cached first, because the snapshot reads its pointer from the
            // cache and reads the context again rather than reusing this one.
            RememberBattleHandlerThis(selection.HandlerThis, reason);
            WriteCachedBattleHandlerContextSnapshot(reason);
            return true;
        }
        catch (Exception ex)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "battle_handler_context_emit_failed",
                ["timing"] = selection.Timing,
                ["reason"] = reason,
                ["message"] = ex.GetType().Name + ": " + ex.Message,
            });
            return false;
        }
    }

    /// <summary>
    /// Reports only whether a plausible pointer is cached, not whether it is active.
    /// </summary>
    private static bool HasCachedBattleHandler()
    {
        var plugin = _instance;
        if (plugin is null)
        {
            return false;
        }

        lock (Sync)
        {
            return IsPlausiblePointer(plugin._lastBattleHandlerThis);
        }
    }

    private static void WriteCachedBattleHandlerContextSnapshot(string reason)
    {
        WriteCachedBattleHandlerContextSnapshot(reason, null);
    }

    /// <summary>
    /// Reads the cached handler's live context, classifies it, updates the cached status, active
    /// time and first-seen map record, then writes a probe_runtime_context event unless it repeats
    /// the last one. A non-null discovery adds extra fields describing how the handler was found.
    /// An unaccepted context writes nothing and leaves the cached status unchanged.
    /// </summary>
    private static void WriteCachedBattleHandlerContextSnapshot(string reason, Dictionary<string, object?>? discovery)
    {
        try
        {
            var plugin = _instance;
            if (plugin is null)
            {
                return;
            }

            IntPtr handlerThis;
            // The pointer is copied under the lock, and the native read then happens outside it so
            // the lock is not held during memory access.
            lock (Sync)
            {
                handlerThis = plugin._lastBattleHandlerThis;
            }

            if (!IsPlausiblePointer(handlerThis))
            {
                return;
            }

            var context = TryReadBattleHandlerContextProbe(handlerThis);
            if (context is null
                || !context.TryGetValue("accepted", out var acceptedValue)
                || acceptedValue is not bool accepted
                || !accepted)
            {
                return;
            }

            var liveMapId = NumericPayloadValue(context, "mapId");
            var liveRound = NumericPayloadValue(context, "roundNum");
            var liveCurRound = NumericPayloadValue(context, "curRound");
            var liveGameMapId = NumericPayloadValue(context, "gameMapId");
            var liveGameMatchMapId = NumericPayloadValue(context, "gameMatchMapId");
            var liveNativeGameMapId = NumericPayloadValue(context, "nativeGameMapId");
            var liveNativeGameMatchMapId = NumericPayloadValue(context, "nativeGameMatchMapId");
            // Native map ids fall back to the plain context fields when they are absent or
            // non-positive.
            if (liveNativeGameMapId <= 0)
            {
                liveNativeGameMapId = liveGameMapId;
            }

            if (liveNativeGameMatchMapId <= 0)
            {
                liveNativeGameMatchMapId = liveGameMatchMapId;
            }

            var liveNativeChosenMapId = NumericPayloadValue(context, "nativeChosenMapId");
            // The chosen map falls back to the native game map id, or to 0 if that is not positive
            // either.
            if (liveNativeChosenMapId <= 0)
            {
                liveNativeChosenMapId = liveNativeGameMapId > 0 ? liveNativeGameMapId : 0;
            }

            // From here on the map id comes from native fields only; the raw context "mapId" still
            // affects the status through DetermineBattleHandlerCacheStatus.
            liveMapId = liveNativeChosenMapId;
            var mapFieldDisagreement = HasMapFieldDisagreement(liveNativeGameMapId, liveNativeGameMatchMapId);
            var liveRoomUid = Convert.ToString(context.TryGetValue("roomUid", out var roomUidValue) ? roomUidValue : "") ?? "";
            var liveCurGameUid = Convert.ToString(context.TryGetValue("curGameUid", out var curGameUidValue) ? curGameUidValue : "") ?? "";
            bool? liveIsInBattle = context.TryGetValue("isInBattle", out var isInBattleValue) && isInBattleValue is bool value
                ? value
                : null;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long remembered;
            long active;
            // Both timestamps are read in one lock so they form a consistent pair.
            lock (Sync)
            {
                remembered = plugin._lastBattleHandlerRememberedAtMs;
                active = plugin._lastBattleHandlerActiveAtMs;
            }

            var status = DetermineBattleHandlerCacheStatus(context, now, remembered, active);
            // Ages are clamped at 0 so a backward clock step cannot give negative values; the
            // active age stays null when the handler was never active.
            var handlerAgeMs = remembered > 0 ? Math.Max(0, now - remembered) : 0;
            long? handlerActiveAgeMs = active > 0 ? Math.Max(0, now - active) : null;
            // A provisional pointer state that is replaced below when the status is "active".
            var handlerPointerState = status == "stale"
                ? "stale"
                : handlerActiveAgeMs.HasValue ? "cached" : "first_seen";
            var firstHandlerSeenReason = FirstBattleHandlerSeenReason();
            var roundSource = liveRound > 0
                ? "native_battle_handler.roundNum"
                : liveCurRound > 0
                    ? "native_battle_handler.curRound"
                    : "native_battle_handler_round_missing";
            // The signature covers every emitted value that can change except times and ages, so
            // age drift alone never defeats the dedupe.
            var signature =
                $"{PtrString(handlerThis)}:{status}:{liveNativeChosenMapId}:{liveMapId}:{liveNativeGameMapId}:{liveNativeGameMatchMapId}:{mapFieldDisagreement}:{liveRound}:{liveCurRound}:{liveRoomUid}:{liveCurGameUid}:{liveIsInBattle}";
            var firstNativeMapSeen = false;
            long nativeMapFirstSeenAtMs = 0;
            var nativeMapFirstSeenReason = "";
            long nativeMapFirstSeenLatencyMs = 0;
            lock (Sync)
            {
                // This stored status is what CachedBattleHandlerStatus and
                // CachedBattleHandlerPointerState later report.
                plugin._lastBattleHandlerCacheStatus = status;

                if (status == "active")
                {
                    // An active handler stamps the active time and closes the discovery window. It
                    // counts as "first_seen" only if it was remembered within 250 ms and the
                    // reason is not "heartbeat". Example: remembered at 10000, now 10200, reason
                    // "movenext_after_original" gives first_seen; the same call at 10300 gives
                    // cached.
                    plugin._lastBattleHandlerActiveAtMs = now;
                    plugin._battleHandlerDiscoveryBurstStartedMs = 0;
                    handlerActiveAgeMs = 0;
                    handlerPointerState = handlerAgeMs <= 250 && !string.Equals(reason, "heartbeat", StringComparison.Ordinal)
                        ? "first_seen"
                        : "cached";

                    // A new key, meaning a new map or game uid, records a fresh first-seen time,
                    // reason and latency since the probe session start. The latency is 0 when no
                    // session start time is known.
                    var mapKey = NativeMapFirstSeenKey(handlerThis, liveCurGameUid, liveNativeGameMapId);
                    if (!string.IsNullOrEmpty(mapKey))
                    {
                        if (!string.Equals(plugin._lastNativeMapFirstSeenKey, mapKey, StringComparison.Ordinal))
                        {
                            plugin._lastNativeMapFirstSeenKey = mapKey;
                            plugin._lastNativeMapFirstSeenAtMs = now;
                            plugin._lastNativeMapFirstSeenReason = NormalizeNativeMapFirstSeenReason(reason);
                            plugin._lastNativeMapFirstSeenLatencyMs = plugin._probeSessionStartedAtMs > 0
                                ? Math.Max(0, now - plugin._probeSessionStartedAtMs)
                                : 0;
                            firstNativeMapSeen = true;
                        }

                        // Copied even when the key is unchanged, so every active snapshot repeats
                        // the first-seen data for the current map.
                        nativeMapFirstSeenAtMs = plugin._lastNativeMapFirstSeenAtMs;
                        nativeMapFirstSeenReason = plugin._lastNativeMapFirstSeenReason;
                        nativeMapFirstSeenLatencyMs = plugin._lastNativeMapFirstSeenLatencyMs;
                    }
                }
                else if (status == "stale")
                {
                    // A stale handler clears the record, so returning to the same map later counts
                    // as first seen again.
                    plugin._lastNativeMapFirstSeenKey = "";
                    plugin._lastNativeMapFirstSeenAtMs = 0;
                    plugin._lastNativeMapFirstSeenReason = "";
                    plugin._lastNativeMapFirstSeenLatencyMs = 0;
                }

                // An identical signature within 4000 ms is skipped unless a new map was just seen.
                // Example: a snapshot written at 0 is followed by an identical one at 3999, which
                // is skipped, and another at 4000, which is written. The status and active time
                // above are updated even when the write is skipped.
                if (!firstNativeMapSeen
                    && string.Equals(plugin._lastBattleHandlerContextSignature, signature, StringComparison.Ordinal)
                    && now - plugin._lastBattleHandlerContextEmitMs < 4_000)
                {
                    return;
                }

                plugin._lastBattleHandlerContextSignature = signature;
                plugin._lastBattleHandlerContextEmitMs = now;
            }

            // gameMapId and gameMatchMapId repeat the native values after fallback, and the full
            // raw context is included under handlerContext.
            var payload = new Dictionary<string, object?>
            {
                ["target"] = "native_battle_handler",
                ["methodName"] = "cached_battle_handler_context",
                ["typeName"] = "Battle_Handler",
                ["hookMode"] = "cached_battle_handler_poll",
                ["phase"] = "context_update",
                ["confidence"] = "native",
                ["source"] = "bepinex_visible_probe",
                ["reason"] = reason,
                ["ts_ms"] = now,
                ["observedAtMs"] = now,
                ["evidence"] = new List<object?> { "cached_battle_handler", "Battle_Handler" },
                ["handlerCacheStatus"] = status,
                ["handlerDiscoveryReason"] = reason,
                ["handlerPointerState"] = handlerPointerState,
                ["firstHandlerSeenReason"] = string.IsNullOrEmpty(firstHandlerSeenReason) ? null : firstHandlerSeenReason,
                ["handlerAgeMs"] = handlerAgeMs,
                ["handlerActiveAgeMs"] = handlerActiveAgeMs,
                ["nativeMapFirstSeen"] = firstNativeMapSeen,
                ["nativeMapFirstSeenAtMs"] = nativeMapFirstSeenAtMs > 0 ? nativeMapFirstSeenAtMs : null,
                ["nativeMapFirstSeenReason"] = string.IsNullOrEmpty(nativeMapFirstSeenReason) ? null : nativeMapFirstSeenReason,
                ["nativeMapFirstSeenLatencyMs"] = nativeMapFirstSeenAtMs > 0 ? nativeMapFirstSeenLatencyMs : null,
                ["handlerContext"] = context,
                ["handlerAddress"] = PtrString(handlerThis),
                ["nativeChosenMapId"] = liveNativeChosenMapId,
                ["nativeGameMapId"] = liveNativeGameMapId,
                ["nativeGameMatchMapId"] = liveNativeGameMatchMapId,
                ["mapFieldDisagreement"] = mapFieldDisagreement,
                ["gameMapId"] = liveNativeGameMapId,
                ["gameMatchMapId"] = liveNativeGameMatchMapId,
                ["round"] = liveRound,
                ["curRound"] = liveCurRound,
                ["roundSource"] = roundSource,
                ["roomUid"] = liveRoomUid,
                ["curGameUid"] = liveCurGameUid,
            };
            // mapId is written only when positive, and isInBattle only when the context held a
            // bool, so consumers can tell missing from zero or false.
            if (liveNativeChosenMapId > 0)
            {
                payload["mapId"] = liveNativeChosenMapId;
            }
            if (liveIsInBattle.HasValue)
            {
                payload["isInBattle"] = liveIsInBattle.Value;
            }
            // Only the listed discovery keys with non-null values are copied, and they overwrite
            // any same-named payload entry.
            if (discovery is not null)
            {
                CopyDiscoveryField(discovery, payload, "handlerDiscoveryPath");
                CopyDiscoveryField(discovery, payload, "handlerRootType");
                CopyDiscoveryField(discovery, payload, "handlerRootField");
                CopyDiscoveryField(discovery, payload, "handlerRootAddress");
                CopyDiscoveryField(discovery, payload, "handlerObjectOffset");
                CopyDiscoveryField(discovery, payload, "handlerOwnerObjectClass");
                CopyDiscoveryField(discovery, payload, "handlerDiscoverySource");
            }

            WriteJson("probe_runtime_context", payload);
        }
        catch (Exception ex)
        {
            // Failures are reported as probe_error and never rethrown, so a caller's loop keeps
            // running.
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "cached_battle_handler_context_failed",
                ["message"] = ex.GetType().Name + ": " + ex.Message,
            });
        }
    }

    private static void CopyDiscoveryField(Dictionary<string, object?> source, Dictionary<string, object?> target, string key)
    {
        // Copies only a present, non-null value and overwrites any existing target entry.
        if (source is not null && source.TryGetValue(key, out var value) && value is not null)
        {
            target[key] = value;
        }
    }

    /// <summary>
    /// Builds a context event from static config fields. It returns null when no runtime images are
    /// found or when the hero id is missing, not accepted by IsKnownRuntimeHeroCid, or not
    /// positive, even if a map id was read. The signature joins the map, the hero and every field
    /// record, including error records.
    /// </summary>
    private static Dictionary<string, object?>? BuildStaticRuntimeContextSnapshot(string reason)
    {
        var images = TryCollectRuntimeImages();
        if (images.Count == 0)
        {
            return null;
        }

        var fields = new List<object?>();
        // Each name list is tried in order, and the first static field found supplies the value.
        var mapId = TryReadStaticInt32Field(images, "", "ConstantConfig", new[] { "temporary_user_Mapid", "temporary_user_MapId", "bid_map_preset" }, fields, "mapId");
        var heroCid = TryReadStaticInt32Field(images, "", "ConstantConfig", new[] { "temporary_user_Heroid", "temporary_user_HeroId", "temporary_user_heroId" }, fields, "heroCid");
        var safeHeroCid = heroCid.HasValue && IsKnownRuntimeHeroCid(heroCid.Value) ? heroCid : null;
        if (!safeHeroCid.HasValue || safeHeroCid.Value <= 0)
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var signature = $"{mapId}:{safeHeroCid}:{string.Join("|", fields.Select(Convert.ToString))}";
        var payload = new Dictionary<string, object?>
        {
            ["target"] = "static_runtime_context",
            ["methodName"] = "static_context_poll",
            ["typeName"] = "IL2CPP.StaticRuntimeContext",
            ["hookMode"] = "il2cpp_static_field_poll",
            ["phase"] = "context_update",
            ["confidence"] = "static_current",
            ["source"] = "bepinex_visible_probe",
            ["reason"] = reason,
            ["ts_ms"] = now,
            ["observedAtMs"] = now,
            ["evidence"] = new List<object?> { "il2cpp_static_field_poll" },
            ["fields"] = fields,
            ["signature"] = signature,
        };
        // The map id is published under three keys, and only when positive.
        if (mapId is > 0)
        {
            payload["mapId"] = mapId.Value;
            payload["currentMapId"] = mapId.Value;
            payload["diagnosticMapId"] = mapId.Value;
        }
        if (safeHeroCid is > 0)
        {
            payload["heroCid"] = safeHeroCid.Value;
        }
        return payload;
    }

    /// <summary>
    /// Looks up the class, then tries each field name in order, skipping names that are missing or
    /// not static. The first successful read is recorded in fields and returned. A failed read
    /// records an error entry and moves on to the next name. Returns null when the class or every
    /// name fails.
    /// </summary>
    private static int? TryReadStaticInt32Field(
        List<RuntimeImageInfo> images,
        string namespaceName,
        string className,
        string[] fieldNames,
        List<object?> fields,
        string role)
    {
        var match = FindRuntimeClass(images, namespaceName, className);
        if (match is null)
        {
            return null;
        }

        foreach (var fieldName in fieldNames)
        {
            try
            {
                var field = Il2CppNative.ClassGetFieldFromName(match.Class, fieldName);
                if (field == IntPtr.Zero || !IsStaticField(field))
                {
                    continue;
                }

                var value = ReadStaticInt32(field);
                fields.Add(new Dictionary<string, object?>
                {
                    ["role"] = role,
                    ["className"] = QualifiedRuntimeName(namespaceName, className),
                    ["fieldName"] = fieldName,
                    ["value"] = value,
                });
                return value;
            }
            catch (Exception ex)
            {
                fields.Add(new Dictionary<string, object?>
                {
                    ["role"] = role,
                    ["className"] = QualifiedRuntimeName(namespaceName, className),
                    ["fieldName"] = fieldName,
                    ["error"] = ex.GetType().Name + ":" + ex.Message,
                });
            }
        }

        return null;
    }

    /// <summary>
    /// Runs a diagnostic scan only when it is enabled, otherwise returns an empty list. It walks
    /// candidate images, up to 24000 classes each and up to 512 fields per class. Static fields whose names give context roles are scored, and the value
    /// bonus is added to each score. Results are sorted by candidate score, with ties broken by
    /// type then field name for a stable order, and the top 420 are kept.
    /// </summary>
    private static List<Dictionary<string, object?>> CollectStaticRuntimeContextFieldCandidates()
    {
        var results = new List<Dictionary<string, object?>>();
        if (!IsUnsafeStaticFieldDiagnosticsEnabled())
        {
            return results;
        }

        var images = TryCollectRuntimeImages();
        foreach (var image in images)
        {
            if (!IsCandidateImage(image))
            {
                continue;
            }

            // The class count comes from the image info when positive, otherwise it is queried
            // from the image.
            var classCount = image.ClassCount > 0 ? image.ClassCount : TryGetImageClassCount(image.Image);
            var maxClasses = Math.Min(classCount, 24000);
            for (var index = 0; index < maxClasses; index++)
            {
                IntPtr klass;
                try
                {
                    klass = Il2CppNative.ImageGetClass(image.Image, (UIntPtr)index);
                }
                catch
                {
                    // A class that fails to load is skipped rather than ending the scan.
                    continue;
                }

                if (klass == IntPtr.Zero)
                {
                    continue;
                }

                var typeName = TryReadClassQualifiedNameFromClassPointer(klass);
                if (string.IsNullOrEmpty(typeName))
                {
                    continue;
                }

                // iter is the runtime's field cursor: zero starts the walk, and a zero field
                // result marks its end.
                var iter = IntPtr.Zero;
                for (var fieldIndex = 0; fieldIndex < 512; fieldIndex++)
                {
                    IntPtr field;
                    try
                    {
                        field = Il2CppNative.ClassGetFields(klass, ref iter);
                    }
                    catch
                    {
                        // A failing field read ends the walk over that class's remaining fields.
                        break;
                    }

                    if (field == IntPtr.Zero)
                    {
                        break;
                    }

                    if (!IsStaticField(field))
                    {
                        continue;
                    }

                    var fieldName = ReadAnsi(Il2CppNative.FieldGetName(field));
                    if (string.IsNullOrEmpty(fieldName))
                    {
                        continue;
                    }

                    var roles = NativeContextRoles(typeName, new[] { fieldName }, Array.Empty<string>());
                    if (roles.Count == 0)
                    {
                        continue;
                    }

                    var rawValue = ReadStaticFieldRawValue(field);
                    var nativeContextScore = NativeContextScore(typeName, MatchedRuntimeContextTerms(typeName), new[] { fieldName }, Array.Empty<string>());
                    nativeContextScore += PlausibleStaticContextValueBonus(roles, rawValue);

                    results.Add(new Dictionary<string, object?>
                    {
                        ["source"] = "il2cpp_static_field_scan",
                        ["image"] = image.Name,
                        ["classIndex"] = index,
                        ["type"] = typeName,
                        ["fieldName"] = fieldName,
                        ["nativeContextScore"] = nativeContextScore,
                        ["nativeContextRoles"] = roles,
                        ["rawInt32"] = rawValue.Int32,
                        ["rawUInt32"] = rawValue.UInt32,
                        ["rawInt64"] = rawValue.Int64,
                        ["rawPointer"] = PtrString(rawValue.Pointer),
                    });
                }
            }
        }

        return results
            .OrderByDescending(NativeContextCandidateScore)
            .ThenBy(candidate => Convert.ToString(candidate.TryGetValue("type", out var value) ? value : ""))
            .ThenBy(candidate => Convert.ToString(candidate.TryGetValue("fieldName", out var value) ? value : ""))
            .Take(420)
            .ToList();
    }

    /// <summary>
    /// Reads a static field into a zeroed 8-byte buffer, so a narrower value leaves the upper bytes
    /// zero, and then reads the same bytes as Int32, UInt32, Int64 and a pointer. A failed read
    /// returns all zeros. The buffer is always freed.
    /// </summary>
    private static StaticFieldRawValue ReadStaticFieldRawValue(IntPtr field)
    {
        var buffer = Marshal.AllocHGlobal(sizeof(long));
        try
        {
            Marshal.WriteInt64(buffer, 0);
            Il2CppNative.FieldStaticGetValue(field, buffer);
            return new StaticFieldRawValue(
                Marshal.ReadInt32(buffer),
                (uint)Marshal.ReadInt32(buffer),
                Marshal.ReadInt64(buffer),
                Marshal.ReadIntPtr(buffer));
        }
        catch
        {
            return new StaticFieldRawValue(0, 0, 0, IntPtr.Zero);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Adds points when the value fits a role's expected range: map 1000–9999 adds 30, hero 1–10000
    /// adds 16, round 0–30 adds 12, and battle_phase 0 or 1 adds 8. Bonuses add up across roles.
    /// Example: roles map and hero with value 1234 score 46, while a round with value 31 scores 0.
    /// </summary>
    private static int PlausibleStaticContextValueBonus(List<string> roles, StaticFieldRawValue value)
    {
        var score = 0;
        if (roles.Contains("map") && value.Int32 >= 1000 && value.Int32 <= 9_999)
        {
            score += 30;
        }

        if (roles.Contains("hero") && value.Int32 is >= 1 and <= 10_000)
        {
            score += 16;
        }

        if (roles.Contains("round") && value.Int32 is >= 0 and <= 30)
        {
            score += 12;
        }

        if (roles.Contains("battle_phase") && (value.Int32 == 0 || value.Int32 == 1))
        {
            score += 8;
        }

        return score;
    }

    /// <summary>
    /// Walks the images' classes for the one whose qualified name is namespace.name, or null.
    /// </summary>
    private static RuntimeClassMatch? FindRuntimeClass(List<RuntimeImageInfo> images, string namespaceName, string className)
    {
        var wanted = QualifiedRuntimeName(namespaceName, className);
        foreach (var image in images)
        {
            var classCount = image.ClassCount > 0 ? image.ClassCount : TryGetImageClassCount(image.Image);
            for (var index = 0; index < classCount; index++)
            {
                var klass = Il2CppNative.ImageGetClass(image.Image, (UIntPtr)index);
                if (klass != IntPtr.Zero && string.Equals(TryReadClassQualifiedNameFromClassPointer(klass), wanted, StringComparison.Ordinal))
                {
                    return new RuntimeClassMatch { Class = klass };
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The hero id range that PlausibleStaticContextValueBonus also uses: 1 to 10,000.
    /// </summary>
    private static bool IsKnownRuntimeHeroCid(int heroCid)
    {
        return heroCid is >= 1 and <= 10_000;
    }

    /// <summary>
    /// Writes the static context snapshot when its signature changed, or when the replay interval
    /// has passed since the last one written.
    /// </summary>
    private static void WriteStaticRuntimeContextSnapshot(string reason)
    {
        var plugin = _instance;
        if (plugin is null)
        {
            return;
        }

        try
        {
            var snapshot = BuildStaticRuntimeContextSnapshot(reason);
            if (snapshot is null)
            {
                return;
            }

            var signature = Convert.ToString(snapshot["signature"]) ?? "";
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            lock (Sync)
            {
                if (string.Equals(plugin._lastStaticRuntimeContextSignature, signature, StringComparison.Ordinal)
                    && now - plugin._lastStaticRuntimeContextEmitMs < StaticRuntimeContextReplayIntervalMs)
                {
                    return;
                }

                plugin._lastStaticRuntimeContextSignature = signature;
                plugin._lastStaticRuntimeContextEmitMs = now;
            }

            WriteJson("probe_runtime_context", snapshot);
        }
        catch (Exception ex)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "static_runtime_context_failed",
                ["message"] = ex.GetType().Name + ": " + ex.Message,
            });
        }
    }

    private static void WriteMapCandidateTimelineSnapshot(string label)
    {
        if (WriteCandidateTimelineSnapshot(label, "map", "probe_map_candidate_timeline") && _instance is { } plugin)
        {
            plugin._lastMapCandidateTimelineEmitMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    private static void WriteHeroCandidateTimelineSnapshot(string label)
    {
        if (WriteCandidateTimelineSnapshot(label, "hero", "probe_hero_candidate_timeline") && _instance is { } plugin)
        {
            plugin._lastHeroCandidateTimelineEmitMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    /// <summary>
    /// Writes the static-field candidates that hold the role, when there are any, and returns
    /// whether it wrote.
    /// </summary>
    private static bool WriteCandidateTimelineSnapshot(string label, string role, string kind)
    {
        try
        {
            var candidates = CollectStaticRuntimeContextFieldCandidates()
                .Where(candidate => candidate.TryGetValue("nativeContextRoles", out var roles) && roles is List<string> list && list.Contains(role))
                .ToList();
            if (candidates.Count == 0)
            {
                return false;
            }

            WriteJson(kind, new Dictionary<string, object?>
            {
                ["label"] = label,
                ["role"] = role,
                ["candidateCount"] = candidates.Count,
                ["candidates"] = candidates,
            });
            return true;
        }
        catch (Exception ex)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = role + "_candidate_timeline_failed",
                ["message"] = ex.GetType().Name + ": " + ex.Message,
            });
            return false;
        }
    }

    /// <summary>
    /// Looks for the battle handler from static roots while none is cached: breadth first over
    /// plausible pointer fields, within the SafeBattleHandlerGraphMax* bounds. The first accepted
    /// Battle_Handler found is remembered and its context written with the discovery path.
    /// </summary>
    private static void WriteSafeBattleHandlerGraphScan(string label)
    {
        if (!IsSafeObjectGraphScanEnabled() || HasCachedBattleHandler())
        {
            return;
        }

        try
        {
            var roots = new List<(string Type, string Field, IntPtr Address)>();
            foreach (var image in TryCollectRuntimeImages().Where(IsCandidateImage))
            {
                var classCount = Math.Min(image.ClassCount, 24_000);
                for (var index = 0; index < classCount && roots.Count < SafeBattleHandlerGraphMaxRoots; index++)
                {
                    var klass = Il2CppNative.ImageGetClass(image.Image, (UIntPtr)index);
                    var typeName = TryReadClassQualifiedNameFromClassPointer(klass) ?? "";
                    var iter = IntPtr.Zero;
                    for (var guard = 0; guard < 512 && roots.Count < SafeBattleHandlerGraphMaxRoots; guard++)
                    {
                        var field = Il2CppNative.ClassGetFields(klass, ref iter);
                        if (field == IntPtr.Zero)
                        {
                            break;
                        }

                        var value = IsStaticField(field) ? ReadStaticFieldRawValue(field).Pointer : IntPtr.Zero;
                        if (IsPlausiblePointer(value) && IsReadablePointer(value, IntPtr.Size))
                        {
                            roots.Add((typeName, ReadAnsi(Il2CppNative.FieldGetName(field)) ?? "", value));
                        }
                    }
                }
            }

            var candidates = new List<Dictionary<string, object?>>();
            var visited = new HashSet<IntPtr>();
            var nodes = 0;
            foreach (var root in roots)
            {
                var queue = new Queue<(IntPtr Address, int Depth, string Path, string OwnerClass, int Offset)>();
                queue.Enqueue((root.Address, 0, root.Type + "." + root.Field, "", -1));
                while (queue.Count > 0 && nodes < SafeBattleHandlerGraphMaxNodes && candidates.Count < SafeBattleHandlerGraphMaxCandidates)
                {
                    var node = queue.Dequeue();
                    if (!visited.Add(node.Address))
                    {
                        continue;
                    }

                    nodes++;
                    var className = TryReadObjectClassName(node.Address) ?? "";
                    if (className.IndexOf("Battle_Handler", StringComparison.OrdinalIgnoreCase) >= 0
                        && TryReadBattleHandlerContextProbe(node.Address) is { } context
                        && context.TryGetValue("accepted", out var accepted) && accepted is true)
                    {
                        candidates.Add(new Dictionary<string, object?>
                        {
                            ["handlerAddress"] = PtrString(node.Address),
                            ["handlerDiscoveryPath"] = node.Path,
                            ["handlerRootType"] = root.Type,
                            ["handlerRootField"] = root.Field,
                            ["handlerRootAddress"] = PtrString(root.Address),
                            ["handlerObjectOffset"] = node.Offset,
                            ["handlerOwnerObjectClass"] = node.OwnerClass,
                            ["handlerDiscoverySource"] = "safe_object_graph_scan",
                        });
                    }

                    if (node.Depth >= SafeBattleHandlerGraphMaxDepth || string.IsNullOrEmpty(className))
                    {
                        continue;
                    }

                    for (var offset = 0x10; offset + IntPtr.Size <= SafeBattleHandlerGraphMaxFieldOffset; offset += IntPtr.Size)
                    {
                        if (!IsReadablePointer(node.Address, offset + IntPtr.Size))
                        {
                            break;
                        }

                        var child = ReadIntPtrAt(node.Address, offset);
                        if (IsPlausiblePointer(child) && !visited.Contains(child))
                        {
                            queue.Enqueue((child, node.Depth + 1, $"{node.Path}->{className}+0x{offset:x}", className, offset));
                        }
                    }
                }
            }

            WriteJson("probe_battle_handler_graph_scan", new Dictionary<string, object?>
            {
                ["label"] = label,
                ["roots"] = roots.Count,
                ["nodes"] = nodes,
                ["candidates"] = candidates.Count,
                ["candidateList"] = candidates,
            });
            if (candidates.Count > 0)
            {
                var first = candidates[0];
                RememberBattleHandlerThis(ParsePtrString(Convert.ToString(first["handlerAddress"])), "safe_object_graph_scan");
                WriteCachedBattleHandlerContextSnapshot("safe_object_graph_scan", first);
            }
        }
        catch (Exception ex)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "safe_object_graph_scan_failed",
                ["message"] = ex.GetType().Name + ": " + ex.Message,
            });
        }
    }
}
