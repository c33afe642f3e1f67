/*
 * Loads into an IL2CPP game as a BepInEx plugin, starts a fresh JSON diagnostic log for the
 * session, and hands all later work to one background worker thread. The worker reads its feature
 * switches once, from environment variables or a mode file. It then loops on a roughly two-second
 * tick, writing heartbeats, runtime and assembly snapshots and context scans, each on its own
 * schedule. Each native detour is built from an entry in the shared resolved-method table, which
 * is read under Sync. While an entry is absent the install logs a pending record and is retried on
 * the next 15-second poll. Process exit or domain unload only signals the worker to stop.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using static BepInEx.BepInDependency;

namespace BidKingVisibleProbe;

[BepInPlugin("com.garratix.bidking.visibleprobe", "BidKing Visible Probe", "0.1.0")]
public sealed partial class Plugin : BasePlugin
{
    private const int WarehouseWidth = 10;
    /// <summary>
    /// 300 cells: 30 rows of WarehouseWidth columns.
    /// </summary>
    private const int WarehouseMaxCells = WarehouseWidth * 30;
    /// <summary>
    /// Durations in milliseconds (8 s, 45 s and 45 s), the same unit as the Unix-millisecond
    /// timestamps such as _probeSessionStartedAtMs.
    /// </summary>
    private const long StaticRuntimeContextReplayIntervalMs = 8000;
    private const long BattleHandlerBurstScanWindowMs = 45000;
    private const long BattleHandlerInactiveStaleMs = 45000;
    /// <summary>
    /// Limits for the battle-handler object-graph scan: 3 hops of depth, field offsets up to 768
    /// bytes, 180 roots, 900 nodes and 32 candidates.
    /// </summary>
    private const int SafeBattleHandlerGraphMaxDepth = 3;
    private const int SafeBattleHandlerGraphMaxFieldOffset = 768;
    private const int SafeBattleHandlerGraphMaxRoots = 180;
    private const int SafeBattleHandlerGraphMaxNodes = 900;
    private const int SafeBattleHandlerGraphMaxCandidates = 32;
    /// <summary>
    /// 32 MiB.
    /// </summary>
    private const long ProbeLogMaxBytes = 32L * 1024L * 1024L;

    /// <summary>
    /// Item ids that get the aggregate battle-tool handling; membership is a HashSet lookup, so
    /// order carries no meaning.
    /// </summary>
    private static readonly HashSet<int> AggregateBattleToolItemCids = new()
    {
        15002,
        15031,
    };

    /// <summary>
    /// Item ids that get the category-reveal handling, checked by HashSet membership in the same
    /// way.
    /// </summary>
    private static readonly HashSet<int> CategoryRevealBattleToolItemCids = new()
    {
        15011,
    };

    /// <summary>
    /// Raw byte offsets into object memory used for the aggregate battle-tool items: 88 and 200
    /// from the object start, with 512 bytes covered when looking for the owner.
    /// </summary>
    private const int AggregateBattleToolValueOffset = 88;
    private const int AggregateBattleToolAverageValueOffset = 200;
    private const int AggregateBattleToolOwnerScanBytes = 512;

    /// <summary>
    /// A single lock shared across threads; the install methods below hold it only while reading
    /// _resolvedRuntimeMethods.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Uses ordinal comparison, so keys that differ only in case count as separate targets.
    /// </summary>
    private static readonly HashSet<string> ReportedRuntimeTargets = new(StringComparer.Ordinal);
    /// <summary>
    /// Set at the start of Load; the static install methods reach instance state only through it
    /// and return early while it is null.
    /// </summary>
    private static Plugin? _instance;
    private static string? _logPath;
    private Harmony? _harmony;
    /// <summary>
    /// Incremented by every TryInstallPatches call and written into each probe_patch_attempt
    /// record.
    /// </summary>
    private int _patchAttempts;
    /// <summary>
    /// These flags are volatile because the worker writes them and they are read on other threads
    /// without a lock.
    /// </summary>
    private volatile bool _patched;
    private int _runtimeSnapshotCount;
    private volatile bool _runtimeApiReady;
    private volatile bool _runtimeTargetsVisible;
    /// <summary>
    /// Each hooked target keeps three fields: the NativeDetour, the managed hook delegate whose
    /// function pointer the patched code now calls, and the trampoline delegate that runs the
    /// original code. Keeping the hook delegate referenced here stops the garbage collector from
    /// reclaiming it while native code still calls through its pointer.
    /// </summary>
    private MonoMod.RuntimeDetour.NativeDetour? _warehouseAddItemDetour;
    private MethodEntryOneRefDelegate? _warehouseAddItemHook;
    private MethodEntryOneRefDelegate? _warehouseAddItemOriginal;
    private MonoMod.RuntimeDetour.NativeDetour? _dealSkillDataDetour;
    private MethodEntryOneRefDelegate? _dealSkillDataHook;
    private MethodEntryOneRefDelegate? _dealSkillDataOriginal;
    private MonoMod.RuntimeDetour.NativeDetour? _dealSkillMoveNextDetour;
    private MethodEntryNoArgDelegate? _dealSkillMoveNextHook;
    private MethodEntryNoArgDelegate? _dealSkillMoveNextOriginal;
    /// <summary>
    /// Harmony path state: Patched ends retries, Unsupported blocks further tries, and the counter
    /// records how many were made.
    /// </summary>
    private volatile bool _dealSkillDataHarmonyPatched;
    private volatile bool _dealSkillDataHarmonyUnsupported;
    private int _dealSkillDataHarmonyPatchAttempts;
    private MonoMod.RuntimeDetour.NativeDetour? _enterRoundMoveNextDetour;
    private MethodEntryNoArgDelegate? _enterRoundMoveNextHook;
    private MethodEntryNoArgDelegate? _enterRoundMoveNextOriginal;
    /// <summary>
    /// Once true, this blocks every later enter-round install attempt for the rest of the session.
    /// </summary>
    private volatile bool _enterRoundMoveNextUnsupported;
    private MonoMod.RuntimeDetour.NativeDetour? _earlyBattleHandlerOneRefDetour;
    private MethodEntryOneRefDelegate? _earlyBattleHandlerOneRefHook;
    private MethodEntryOneRefDelegate? _earlyBattleHandlerOneRefOriginal;
    private int _earlyBattleHandlerOneRefHookAttempts;
    private volatile bool _earlyBattleHandlerHarmonyPatched;
    private volatile bool _earlyBattleHandlerHarmonyUnsupported;
    private int _earlyBattleHandlerHarmonyPatchAttempts;
    /// <summary>
    /// Timestamps in Unix milliseconds; each starts at zero until something records it.
    /// </summary>
    private long _lastStaticRuntimeContextEmitMs;
    private long _lastBattleHandlerRememberedAtMs;
    private long _lastBattleHandlerActiveAtMs;
    private long _lastBattleHandlerContextEmitMs;
    private long _battleHandlerDiscoveryBurstStartedMs;
    private long _lastMapCandidateTimelineEmitMs;
    private long _lastHeroCandidateTimelineEmitMs;
    private long _lastEnterRoundMapEmitMs;
    /// <summary>
    /// Set once in Load and used as the prefix of the session id.
    /// </summary>
    private long _probeSessionStartedAtMs;
    private long _lastNativeMapFirstSeenAtMs;
    private long _lastNativeMapFirstSeenLatencyMs;
    private string? _probeSessionId;
    private string _lastStaticRuntimeContextSignature = "";
    /// <summary>
    /// The cached battle handler and what the last context snapshot made of it; read and written
    /// under Sync.
    /// </summary>
    private IntPtr _lastBattleHandlerThis;
    private string _lastBattleHandlerContextSignature = "";
    private string _lastBattleHandlerCacheStatus = "";
    private string? _firstBattleHandlerSeenReason;
    private string _lastNativeMapFirstSeenKey = "";
    private string _lastNativeMapFirstSeenReason = "";
    /// <summary>
    /// Filled by the runtime snapshot and read under Sync: the hook targets by key, the learned
    /// payload field offsets (class name to field name to offset), and the MethodInfo pointers
    /// that the early battle-handler detour answers for, with their method names.
    /// </summary>
    private readonly Dictionary<string, ResolvedRuntimeMethod?> _resolvedRuntimeMethods = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, int>> _payloadFieldOffsets = new(StringComparer.Ordinal);
    private readonly Dictionary<nint, string> _earlyBattleHandlerOneRefMethodNames = new();
    /// <summary>
    /// Read by the worker loop and by WaitForWorkerStop. It is volatile so that a stop requested
    /// from an exit-handler thread is seen without a lock.
    /// </summary>
    private volatile bool _workerStopRequested;
    private Thread? _workerThread;
    private readonly ManualResetEventSlim _workerStop = new(false);

    /// <summary>
    /// Order matters here: the instance and session come first, then the log, then the event
    /// handlers, Harmony and the baseline snapshots, and the worker starts last.
    /// </summary>
    public override void Load()
    {
        _instance = this;
        _probeSessionStartedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The id is the hex millisecond timestamp, a dash, then undashed GUID hex digits, cut to
        // 24 characters. An 11-digit timestamp leaves 12 GUID digits, so two sessions started in
        // the same millisecond still differ.
        _probeSessionId = $"{_probeSessionStartedAtMs:x}-{Guid.NewGuid():N}".Substring(0, 24);
        // The path is resolved and the log reset before any WriteJson call, so probe_loaded is the
        // first record of the new session.
        _logPath = ResolveLogPath();
        ResetProbeLogForNewSession();
        // The exit and unload handlers do nothing but signal the worker to stop.
        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
        WriteJson("probe_loaded", new Dictionary<string, object?>
        {
            ["pluginVersion"] = "0.1.0",
            ["bepInExRoot"] = BepInEx.Paths.BepInExRootPath ?? "",
            ["gameRoot"] = BepInEx.Paths.GameRootPath ?? "",
            ["runtimeMode"] = "il2cpp_runtime_enumeration",
            ["probeSessionId"] = _probeSessionId,
            ["probeSessionStartedAtMs"] = _probeSessionStartedAtMs,
        });

        // This is created before StartWorker, so it already exists when the worker's patch
        // attempts run.
        _harmony = new Harmony("com.garratix.bidking.visibleprobe");
        // These load-time snapshots act as the baseline, and the worker's first assembly snapshot
        // is deferred 30 s because of them.
        WriteAssemblySnapshot("load");
        WriteRuntimeSnapshot("load");
        StartWorker();
    }

    private void StartWorker()
    {
        // One thread carries every periodic task and every install retry, so a slow step delays
        // all the others.
        var worker = new Thread(() =>
        {
            try
            {
                // Waits 750 ms before any work and leaves at once if a stop arrives during that
                // wait.
                if (WaitForWorkerStop(750))
                {
                    return;
                }

                // The heartbeat and runtime snapshot are due at once, while the assembly snapshot
                // starts 30 s out because Load already wrote one.
                var nextHeartbeatAt = DateTime.UtcNow;
                var nextRuntimeSnapshotAt = DateTime.UtcNow;
                var nextAssemblySnapshotAt = DateTime.UtcNow.AddSeconds(30);
                // The switches are read only here. Changing an environment variable or the mode
                // file later has no effect until the next launch, and ProbeModeContains does not
                // hit the disk on every tick.
                var methodEntryHookEnabled = IsMethodEntryHookEnabled();
                var dealSkillMoveNextHookEnabled = IsDealSkillMoveNextHookEnabled();
                var dealSkillDataHarmonyEnabled = IsDealSkillDataHarmonyEnabled();
                var earlyBattleHandlerHarmonyEnabled = IsEarlyBattleHandlerHarmonyEnabled();
                var earlyBattleHandlerNativeEnabled = IsEarlyBattleHandlerNativeEnabled();
                var contextScanEnabled = IsContextScanEnabled();
                var mapDiagnosticsEnabled = IsMapDiagnosticsEnabled();
                var anyContextDiagnostics = dealSkillMoveNextHookEnabled || contextScanEnabled;
                var broadContextDiagnostics = IsBroadContextDiagnosticsEnabled();
                // Harmony patching has no mode-file token; only its environment variable set to
                // exactly "1" turns it on.
                var harmonyPatchEnabled = string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_HARMONY_PATCH"), "1", StringComparison.Ordinal);
                // These three installs are tried once right away, then again on every 15-second
                // poll until they succeed or are ruled out.
                if (dealSkillMoveNextHookEnabled)
                {
                    TryInstallDealSkillMoveNextDetour();
                }

                if (dealSkillDataHarmonyEnabled)
                {
                    TryInstallDealSkillDataHarmonyPatches();
                }

                if (mapDiagnosticsEnabled)
                {
                    TryInstallEnterRoundMoveNextDetour();
                }

                var nextBattleHandlerContextScanAt = DateTime.UtcNow;
                // Each pass does whatever is due and then waits 2 s, so every interval rounds up
                // to whole ticks. For example, a heartbeat due 5 s after the last is noticed after
                // the third wait, about 6 s plus work time.
                while (!_workerStopRequested)
                {
                    if (DateTime.UtcNow >= nextHeartbeatAt)
                    {
                        nextHeartbeatAt = DateTime.UtcNow.AddSeconds(5);
                        // Reports the switches, the installed hooks and runtime state. roundSource
                        // is "native_battle_handler_pointer_missing" only when the pointer state
                        // is "missing"; any other state gives the cached-pointer source.
                        WriteJson("probe_heartbeat",
                            new Dictionary<string, object?>
                            {
                                ["patched"] = _patched,
                                ["harmonyPatchEnabled"] = harmonyPatchEnabled,
                                ["methodEntryHookEnabled"] = methodEntryHookEnabled,
                                ["dealSkillMoveNextHookEnabled"] = dealSkillMoveNextHookEnabled,
                                ["dealSkillDataHarmonyEnabled"] = dealSkillDataHarmonyEnabled,
                                ["dealSkillDataHarmonyUnsupported"] = _dealSkillDataHarmonyUnsupported,
                                ["earlyBattleHandlerNativeEnabled"] = earlyBattleHandlerNativeEnabled,
                                ["earlyBattleHandlerHarmonyEnabled"] = earlyBattleHandlerHarmonyEnabled,
                                ["contextScanEnabled"] = contextScanEnabled,
                                ["broadContextDiagnosticsEnabled"] = broadContextDiagnostics,
                                ["mapDiagnosticsEnabled"] = mapDiagnosticsEnabled,
                                ["warehouseAddItemHookInstalled"] = _warehouseAddItemDetour != null,
                                ["dealSkillDataHookInstalled"] = _dealSkillDataDetour != null,
                                ["dealSkillMoveNextHookInstalled"] = _dealSkillMoveNextDetour != null,
                                ["dealSkillDataHarmonyInstalled"] = _dealSkillDataHarmonyPatched,
                                ["enterRoundMoveNextHookInstalled"] = _enterRoundMoveNextDetour != null,
                                ["earlyBattleHandlerNativeInstalled"] = _earlyBattleHandlerOneRefDetour != null,
                                ["earlyBattleHandlerHarmonyInstalled"] = _earlyBattleHandlerHarmonyPatched,
                                ["runtimeApiReady"] = _runtimeApiReady,
                                ["runtimeTargetsVisible"] = _runtimeTargetsVisible,
                                ["runtimeSnapshotCount"] = _runtimeSnapshotCount,
                                ["handlerPointerState"] = CachedBattleHandlerPointerState(),
                                ["firstHandlerSeenReason"] = FirstBattleHandlerSeenReason(),
                                ["roundSource"] = CachedBattleHandlerPointerState() == "missing" ? "native_battle_handler_pointer_missing" : "native_battle_handler_cached_pointer",
                            });
                        // When either the MoveNext hook or context scan is enabled, context
                        // snapshots also go out with every heartbeat.
                        if (anyContextDiagnostics)
                        {
                            WriteStaticRuntimeContextSnapshot("heartbeat");
                            WriteCachedBattleHandlerContextSnapshot("heartbeat");
                        }
                    }

                    // This is retried on every tick until TryInstallPatches installs at least one
                    // patch, and each try writes its own attempt record.
                    if (harmonyPatchEnabled && !_patched)
                    {
                        _patched = TryInstallPatches();
                    }

                    // The 15-second poll drives both the runtime snapshot and all native and
                    // Harmony install retries.
                    if (DateTime.UtcNow >= nextRuntimeSnapshotAt)
                    {
                        nextRuntimeSnapshotAt = DateTime.UtcNow.AddSeconds(15);
                        WriteRuntimeSnapshot("poll");
                        // Each installer returns at once when its detour already exists, so after
                        // success these calls cost only a null check.
                        if (methodEntryHookEnabled)
                        {
                            TryInstallWarehouseAddItemDetour();
                            TryInstallDealSkillDataDetour();
                        }

                        if (dealSkillMoveNextHookEnabled)
                        {
                            TryInstallDealSkillMoveNextDetour();
                        }

                        // Skipped once the patch is in or has been marked unsupported, so a failed
                        // target is not retried forever.
                        if (dealSkillDataHarmonyEnabled && !_dealSkillDataHarmonyPatched && !_dealSkillDataHarmonyUnsupported)
                        {
                            TryInstallDealSkillDataHarmonyPatches();
                        }

                        if (mapDiagnosticsEnabled)
                        {
                            TryInstallEnterRoundMoveNextDetour();
                        }

                        if (earlyBattleHandlerHarmonyEnabled && !_earlyBattleHandlerHarmonyPatched)
                        {
                            TryInstallEarlyBattleHandlerHarmonyPatches();
                        }

                        // This switch turns on only with the exact confirmation phrase in its
                        // environment variable.
                        if (earlyBattleHandlerNativeEnabled)
                        {
                            TryInstallEarlyBattleHandlerNativeDetour();
                        }

                    }

                    if (DateTime.UtcNow >= nextAssemblySnapshotAt)
                    {
                        nextAssemblySnapshotAt = DateTime.UtcNow.AddSeconds(30);
                        // The label carries the current runtime snapshot count, which ties each
                        // assembly snapshot to the runtime snapshots before it.
                        WriteAssemblySnapshot($"runtime_snapshot_{_runtimeSnapshotCount}");
                    }

                    if (anyContextDiagnostics && DateTime.UtcNow >= nextBattleHandlerContextScanAt)
                    {
                        // The rescan delay depends on handler status: 90 s when "active", 2 s
                        // (every tick) during burst discovery, otherwise 12 s. A 12 s delay is
                        // noticed after about six two-second waits.
                        var handlerStatus = CachedBattleHandlerStatus();
                        var discoveryBurst = ShouldUseBattleHandlerBurstDiscovery(handlerStatus);
                        nextBattleHandlerContextScanAt = DateTime.UtcNow.AddSeconds(
                            handlerStatus == "active" ? 90 : (discoveryBurst ? 2 : 12));
                        WriteStaticRuntimeContextSnapshot($"context_heartbeat_{_runtimeSnapshotCount}");
                        WriteCachedBattleHandlerContextSnapshot($"context_heartbeat_{_runtimeSnapshotCount}");
                        WriteSafeBattleHandlerGraphScan($"context_heartbeat_{_runtimeSnapshotCount}");
                        // Broad diagnostics need a confirmation phrase. Timeline snapshots run on
                        // every context scan, but the full candidate scan runs only while the
                        // handler is not "active".
                        if (broadContextDiagnostics)
                        {
                            WriteMapCandidateTimelineSnapshot($"map_timeline_{_runtimeSnapshotCount}");
                            WriteHeroCandidateTimelineSnapshot($"hero_timeline_{_runtimeSnapshotCount}");
                            if (handlerStatus != "active")
                            {
                                // Full context scans are expensive and can
                                // perturb the game when the battle handler
                                // pointer is already active. Keep
                                // them as discovery-only diagnostics.
                                WriteContextCandidateScan($"context_scan_{_runtimeSnapshotCount}");
                            }
                        }
                    }

                    // Returns as soon as a stop is requested or signalled during the wait, so no
                    // further pass starts.
                    if (WaitForWorkerStop(2000))
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the worker for the rest of the session, stopping heartbeats
                // and retries. It is logged only if no stop was requested.
                if (!_workerStopRequested)
                {
                    WriteJson("probe_error", new Dictionary<string, object?>
                    {
                        ["code"] = "worker_thread_failed",
                        ["message"] = $"{ex.GetType().Name}: {ex.Message}",
                    });
                }
            }
        })
        {
            // A background thread, so it never keeps the process alive at exit.
            IsBackground = true,
            Name = "BidKingVisibleProbeWorker",
        };
        _workerThread = worker;
        worker.Start();
    }

    /// <summary>
    /// Returns true when the worker should stop. The flag is checked first so no wait happens after
    /// a request, and an exception from the wait also counts as stop, ending the loop.
    /// </summary>
    private bool WaitForWorkerStop(int millisecondsTimeout)
    {
        if (_workerStopRequested)
        {
            return true;
        }

        try
        {
            return _workerStop.Wait(millisecondsTimeout);
        }
        catch
        {
            return true;
        }
    }

    private void RequestWorkerStop()
    {
        // The flag is set before signalling, so the loop and the fast path still see the stop if
        // Set throws. Set wakes a waiting worker at once instead of after up to 2 s.
        _workerStopRequested = true;
        try { _workerStop.Set(); } catch { }
    }

    private void OnProcessExit(object? sender, EventArgs args)
    {
        RequestWorkerStop();
    }

    private void OnDomainUnload(object? sender, EventArgs args)
    {
        RequestWorkerStop();
    }

    /// <summary>
    /// Returns true when at least one of the two targets was patched, which stops the worker's
    /// retries even if the other failed. Per-target errors are collected and logged with the
    /// attempt number.
    /// </summary>
    private static bool TryInstallPatches()
    {
        var plugin = _instance;
        if (plugin == null)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "plugin_instance_missing",
            });
            return false;
        }

        plugin._patchAttempts++;
        var installed = 0;
        var errors = new List<string>();
        TryPatchByName(plugin, "Battle_Main", "OnBattleItemSync", "battle_main_on_battle_item_sync", ref installed, errors);
        TryPatchByName(plugin, "WareHouseData", "AddItem", "warehouse_add_item", ref installed, errors);
        WriteJson("probe_patch_attempt", new Dictionary<string, object?>
        {
            ["attempt"] = plugin._patchAttempts,
            ["installed"] = installed,
            ["errors"] = errors,
        });
        return installed > 0;
    }

    /// <summary>
    /// Enabled by the environment variable set to exactly "1", or by either token in a mode file.
    /// </summary>
    private static bool IsMethodEntryHookEnabled()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_METHOD_ENTRY_HOOK"), "1", StringComparison.Ordinal))
        {
            return true;
        }

        return ProbeModeContains("method_entry") || ProbeModeContains("warehouse_add_item");
    }

    private static bool IsDealSkillMoveNextHookEnabled()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_DEAL_SKILL_MOVENEXT_HOOK"), "1", StringComparison.Ordinal))
        {
            return true;
        }

        return ProbeModeContains("deal_skill_movenext");
    }

    /// <summary>
    /// The disable variable is checked first, so it overrides both the enable variable and the mode
    /// file.
    /// </summary>
    private static bool IsDealSkillDataHarmonyEnabled()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_DISABLE_DEAL_SKILL_DATA_HARMONY"), "1", StringComparison.Ordinal))
        {
            return false;
        }

        if (string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_DEAL_SKILL_DATA_HARMONY"), "1", StringComparison.Ordinal))
        {
            return true;
        }

        return ProbeModeContains("deal_skill_data_harmony");
    }

    private static bool IsEarlyBattleHandlerHarmonyEnabled()
    {
        // Same precedence as above: disable wins over enable, which wins over the mode-file token.
        if (string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_DISABLE_EARLY_BATTLE_HANDLER_HARMONY"), "1", StringComparison.Ordinal))
        {
            return false;
        }

        if (string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_EARLY_BATTLE_HANDLER_HARMONY"), "1", StringComparison.Ordinal))
        {
            return true;
        }

        return ProbeModeContains("early_battle_handler_harmony");
    }

    /// <summary>
    /// No mode-file path here; only the exact, case-sensitive confirmation phrase enables it.
    /// </summary>
    private static bool IsEarlyBattleHandlerNativeEnabled()
    {
        return string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_UNSAFE_EARLY_BATTLE_HANDLER_NATIVE"), "I_UNDERSTAND_GAME_EXIT_RISK", StringComparison.Ordinal);
    }

    private static bool IsContextScanEnabled()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_CONTEXT_SCAN"), "1", StringComparison.Ordinal))
        {
            return true;
        }

        return ProbeModeContains("context_scan");
    }

    private static bool IsMapDiagnosticsEnabled()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_MAP_DIAGNOSTICS"), "1", StringComparison.Ordinal))
        {
            return true;
        }

        return ProbeModeContains("map_diagnostics");
    }

    private static bool IsBroadContextDiagnosticsEnabled()
    {
        // This and the aggregate and unsafe static switches below each need an exact phrase. The
        // object-graph switch needs exactly "1".
        return string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_BROAD_CONTEXT_DIAGNOSTICS"), "I_UNDERSTAND_PRODUCTION_NOISE_RISK", StringComparison.Ordinal);
    }

    private static bool IsAggregateRawDiagnosticsEnabled()
    {
        return string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_AGGREGATE_RAW_DIAGNOSTICS"), "I_UNDERSTAND_PRODUCTION_NOISE_RISK", StringComparison.Ordinal);
    }

    private static bool IsAggregatePrimitiveDiagnosticsEnabled()
    {
        return string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_AGGREGATE_PRIMITIVE_DIAGNOSTICS"), "I_UNDERSTAND_PRODUCTION_NOISE_RISK", StringComparison.Ordinal);
    }

    private static bool IsSafeObjectGraphScanEnabled()
    {
        return string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_SAFE_OBJECT_GRAPH_SCAN"), "1", StringComparison.Ordinal);
    }

    private static bool IsUnsafeStaticFieldDiagnosticsEnabled()
    {
        return string.Equals(Environment.GetEnvironmentVariable("BIDKING_BEPINEX_ENABLE_UNSAFE_STATIC_FIELD_DIAGNOSTICS"), "I_UNDERSTAND_CRASH_RISK", StringComparison.Ordinal);
    }

    private static bool IsEnterRoundMoveNextTarget(string key)
    {
        return string.Equals(key, "enter_round_movenext", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads each existing file whole on every call and matches the token case-insensitively
    /// anywhere in the text, so it also matches inside longer text. Local app data is checked
    /// before roaming, and an IO error on either file returns false for the whole call.
    /// </summary>
    private static bool ProbeModeContains(string token)
    {
        try
        {
            foreach (var path in ProbeModePaths())
            {
                if (File.Exists(path) && File.ReadAllText(path).IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Yields the same relative file path under local and then roaming application data; the
    /// folders need not exist.
    /// </summary>
    private static IEnumerable<string> ProbeModePaths()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "com.garratix.assistant", "runtime-capture", "bepinex-probe-mode.txt");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "com.garratix.assistant", "runtime-capture", "bepinex-probe-mode.txt");
    }

    /// <summary>
    /// Returns IntPtr.Zero for a null pointer or when the read throws, so callers cannot tell a
    /// stored zero from a failed read.
    /// </summary>
    private static IntPtr ReadIntPtrSafe(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        try
        {
            return Marshal.ReadIntPtr(pointer);
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Installs the native detour once; later calls return at the null check. Until the target
    /// appears in the resolved table with a method pointer, each poll logs a pending record with
    /// the reason.
    /// </summary>
    private static void TryInstallWarehouseAddItemDetour()
    {
        var plugin = _instance;
        if (plugin == null || plugin._warehouseAddItemDetour != null)
        {
            return;
        }

        ResolvedRuntimeMethod? resolved = null;
        lock (Sync)
        {
            // The lock covers only the lookup, so the detour work below runs without holding Sync.
            plugin._resolvedRuntimeMethods.TryGetValue("warehouse_add_item", out resolved);
        }

        if (resolved == null || resolved.MethodPointer == IntPtr.Zero)
        {
            WriteJson("probe_method_entry_hook_pending", new Dictionary<string, object?>
            {
                ["target"] = "warehouse_add_item",
                ["reason"] = resolved == null ? "target_not_resolved" : "method_pointer_missing",
            });
            return;
        }

        try
        {
            // The delegate is stored in its field before its pointer is taken, which keeps it
            // alive for as long as the detour exists.
            plugin._warehouseAddItemHook = WarehouseAddItemHook;
            var hookPointer = Marshal.GetFunctionPointerForDelegate(plugin._warehouseAddItemHook);
            plugin._warehouseAddItemDetour = new MonoMod.RuntimeDetour.NativeDetour(resolved.MethodPointer, hookPointer);
            // The trampoline is generated before Apply, so the original code is callable before
            // the first redirected call can arrive.
            plugin._warehouseAddItemOriginal = plugin._warehouseAddItemDetour.GenerateTrampoline<MethodEntryOneRefDelegate>();
            plugin._warehouseAddItemDetour.Apply();
            WriteJson("probe_method_entry_hook_installed", new Dictionary<string, object?>
            {
                ["target"] = resolved.Key,
                ["className"] = resolved.ClassName,
                ["methodName"] = resolved.MethodName,
                ["methodInfo"] = PtrString(resolved.MethodInfo),
                ["methodPointer"] = PtrString(resolved.MethodPointer),
            });
        }
        catch (Exception ex)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "method_entry_hook_install_failed",
                ["target"] = "warehouse_add_item",
                ["message"] = $"{ex.GetType().Name}: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// Same install sequence as the warehouse detour, applied to the deal_skill_data entry.
    /// </summary>
    private static void TryInstallDealSkillDataDetour()
    {
        var plugin = _instance;
        if (plugin == null || plugin._dealSkillDataDetour != null)
        {
            return;
        }

        ResolvedRuntimeMethod? resolved = null;
        lock (Sync)
        {
            plugin._resolvedRuntimeMethods.TryGetValue("deal_skill_data", out resolved);
        }

        if (resolved == null || resolved.MethodPointer == IntPtr.Zero)
        {
            WriteJson("probe_method_entry_hook_pending", new Dictionary<string, object?>
            {
                ["target"] = "deal_skill_data",
                ["reason"] = resolved == null ? "target_not_resolved" : "method_pointer_missing",
            });
            return;
        }

        try
        {
            plugin._dealSkillDataHook = DealSkillDataHook;
            var hookPointer = Marshal.GetFunctionPointerForDelegate(plugin._dealSkillDataHook);
            plugin._dealSkillDataDetour = new MonoMod.RuntimeDetour.NativeDetour(resolved.MethodPointer, hookPointer);
            plugin._dealSkillDataOriginal = plugin._dealSkillDataDetour.GenerateTrampoline<MethodEntryOneRefDelegate>();
            plugin._dealSkillDataDetour.Apply();
            WriteJson("probe_method_entry_hook_installed", new Dictionary<string, object?>
            {
                ["target"] = resolved.Key,
                ["className"] = resolved.ClassName,
                ["methodName"] = resolved.MethodName,
                ["methodInfo"] = PtrString(resolved.MethodInfo),
                ["methodPointer"] = PtrString(resolved.MethodPointer),
            });
        }
        catch (Exception ex)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "method_entry_hook_install_failed",
                ["target"] = "deal_skill_data",
                ["message"] = $"{ex.GetType().Name}: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// Adds two checks to the common install sequence. It needs a skill-data field offset, and it
    /// refuses a method pointer that other resolved targets share.
    /// </summary>
    private static void TryInstallDealSkillMoveNextDetour()
    {
        var plugin = _instance;
        if (plugin == null || plugin._dealSkillMoveNextDetour != null)
        {
            return;
        }

        ResolvedRuntimeMethod? resolved = null;
        lock (Sync)
        {
            plugin._resolvedRuntimeMethods.TryGetValue("deal_skill_data_async_movenext", out resolved);
        }

        if (resolved == null || resolved.MethodPointer == IntPtr.Zero)
        {
            WriteJson("probe_method_entry_hook_pending", new Dictionary<string, object?>
            {
                ["target"] = "deal_skill_data_async_movenext",
                ["reason"] = resolved == null ? "target_not_resolved" : "method_pointer_missing",
            });
            return;
        }

        // A negative offset means the field was not resolved, so the hook would have no place to
        // read the skill data from.
        if (resolved.SkillDataFieldOffset < 0)
        {
            WriteJson("probe_method_entry_hook_pending", new Dictionary<string, object?>
            {
                ["target"] = "deal_skill_data_async_movenext",
                ["reason"] = "skill_data_field_offset_missing",
                ["methodPointer"] = PtrString(resolved.MethodPointer),
            });
            return;
        }

        // Detouring a shared pointer would also intercept the other targets. Nothing marks this
        // case unsupported, so it is rechecked and logged on every poll.
        var sharedTargets = FindSharedUnsafeMethodPointerTargets(resolved);
        if (sharedTargets.Count > 0)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "movenext_hook_skipped_shared_method_pointer",
                ["target"] = "deal_skill_data_async_movenext",
                ["methodPointer"] = PtrString(resolved.MethodPointer),
                ["sharedWith"] = sharedTargets.Cast<object>().ToList(),
            });
            return;
        }

        try
        {
            plugin._dealSkillMoveNextHook = DealSkillMoveNextHook;
            var hookPointer = Marshal.GetFunctionPointerForDelegate(plugin._dealSkillMoveNextHook);
            plugin._dealSkillMoveNextDetour = new MonoMod.RuntimeDetour.NativeDetour(resolved.MethodPointer, hookPointer);
            // The trampoline uses the no-argument delegate shape, unlike the one-reference shape
            // of the entry hooks.
            plugin._dealSkillMoveNextOriginal = plugin._dealSkillMoveNextDetour.GenerateTrampoline<MethodEntryNoArgDelegate>();
            plugin._dealSkillMoveNextDetour.Apply();
            WriteJson("probe_method_entry_hook_installed", new Dictionary<string, object?>
            {
                ["target"] = resolved.Key,
                ["className"] = resolved.ClassName,
                ["methodName"] = resolved.MethodName,
                ["methodInfo"] = PtrString(resolved.MethodInfo),
                ["methodPointer"] = PtrString(resolved.MethodPointer),
                ["skillDataFieldOffset"] = resolved.SkillDataFieldOffset,
                ["thisFieldOffset"] = resolved.ThisFieldOffset,
                ["hookMode"] = "state_machine_movenext_detour",
            });
        }
        catch (Exception ex)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "method_entry_hook_install_failed",
                ["target"] = "deal_skill_data_async_movenext",
                ["message"] = $"{ex.GetType().Name}: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// Diagnostic detour that needs a map-id offset and an unshared method pointer. A shared
    /// pointer rules the target out for the session, while other failures are retried on the next
    /// poll.
    /// </summary>
    private static void TryInstallEnterRoundMoveNextDetour()
    {
        var plugin = _instance;
        if (plugin == null || plugin._enterRoundMoveNextDetour != null || plugin._enterRoundMoveNextUnsupported)
        {
            return;
        }

        ResolvedRuntimeMethod? resolved = null;
        lock (Sync)
        {
            plugin._resolvedRuntimeMethods.TryGetValue("enter_round_movenext", out resolved);
        }

        if (resolved == null || resolved.MethodPointer == IntPtr.Zero)
        {
            WriteJson("probe_method_entry_hook_pending", new Dictionary<string, object?>
            {
                ["target"] = "enter_round_movenext",
                ["reason"] = resolved == null ? "target_not_resolved" : "method_pointer_missing",
            });
            return;
        }

        if (resolved.MapIdFieldOffset < 0)
        {
            WriteJson("probe_method_entry_hook_pending", new Dictionary<string, object?>
            {
                ["target"] = "enter_round_movenext",
                ["reason"] = "map_id_field_offset_missing",
                ["methodPointer"] = PtrString(resolved.MethodPointer),
            });
            return;
        }

        // This uses FindSharedMethodPointerTargets, not the Unsafe variant that the deal-skill
        // MoveNext install uses.
        var sharedTargets = FindSharedMethodPointerTargets(resolved);
        if (sharedTargets.Count > 0)
        {
            // Setting this makes the guard at the top return early on every later poll.
            plugin._enterRoundMoveNextUnsupported = true;
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "enter_round_hook_skipped_shared_method_pointer",
                ["target"] = "enter_round_movenext",
                ["methodPointer"] = PtrString(resolved.MethodPointer),
                ["sharedWith"] = sharedTargets.Cast<object>().ToList(),
            });
            return;
        }

        try
        {
            plugin._enterRoundMoveNextHook = EnterRoundMoveNextHook;
            var hookPointer = Marshal.GetFunctionPointerForDelegate(plugin._enterRoundMoveNextHook);
            plugin._enterRoundMoveNextDetour = new MonoMod.RuntimeDetour.NativeDetour(resolved.MethodPointer, hookPointer);
            plugin._enterRoundMoveNextOriginal = plugin._enterRoundMoveNextDetour.GenerateTrampoline<MethodEntryNoArgDelegate>();
            plugin._enterRoundMoveNextDetour.Apply();
            WriteJson("probe_method_entry_hook_installed", new Dictionary<string, object?>
            {
                ["target"] = resolved.Key,
                ["className"] = resolved.ClassName,
                ["methodName"] = resolved.MethodName,
                ["methodInfo"] = PtrString(resolved.MethodInfo),
                ["methodPointer"] = PtrString(resolved.MethodPointer),
                ["roomIdFieldOffset"] = resolved.RoomIdFieldOffset,
                ["mapIdFieldOffset"] = resolved.MapIdFieldOffset,
                ["hookMode"] = "enter_round_movenext_diagnostic_detour",
                ["diagnosticOnly"] = true,
            });
        }
        catch (Exception ex)
        {
            // Clearing both fields lets the next poll pass the null guard and retry the install
            // from scratch.
            plugin._enterRoundMoveNextDetour = null;
            plugin._enterRoundMoveNextOriginal = null;
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "method_entry_hook_install_failed",
                ["target"] = "enter_round_movenext",
                ["message"] = $"{ex.GetType().Name}: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// One detour serves both early battle-handler targets, which may share native code. Only
    /// MethodInfo pointers registered in _earlyBattleHandlerOneRefMethodNames are logged by the
    /// hook; every call still reaches the original. A failure clears the fields so the next poll
    /// retries.
    /// </summary>
    private static void TryInstallEarlyBattleHandlerNativeDetour()
    {
        var plugin = _instance;
        if (plugin == null || plugin._earlyBattleHandlerOneRefDetour != null)
        {
            return;
        }

        plugin._earlyBattleHandlerOneRefHookAttempts++;
        var earlyKeys = new[] { "battle_handler_on_enter_battle", "battle_handler_s2c_on_round_start" };
        var resolvedTargets = new List<ResolvedRuntimeMethod>();
        lock (Sync)
        {
            foreach (var key in earlyKeys)
            {
                if (plugin._resolvedRuntimeMethods.TryGetValue(key, out var entry) && entry != null && entry.MethodPointer != IntPtr.Zero)
                {
                    resolvedTargets.Add(entry);
                }
            }
        }

        if (resolvedTargets.Count == 0)
        {
            WriteJson("probe_method_entry_hook_pending", new Dictionary<string, object?>
            {
                ["target"] = "early_battle_handler_one_ref",
                ["reason"] = "target_not_resolved",
                ["attempt"] = plugin._earlyBattleHandlerOneRefHookAttempts,
            });
            return;
        }

        var resolved = resolvedTargets[0];
        try
        {
            plugin._earlyBattleHandlerOneRefHook = EarlyBattleHandlerOneRefHook;
            var hookPointer = Marshal.GetFunctionPointerForDelegate(plugin._earlyBattleHandlerOneRefHook);
            var detour = new MonoMod.RuntimeDetour.NativeDetour(resolved.MethodPointer, hookPointer);
            plugin._earlyBattleHandlerOneRefOriginal = detour.GenerateTrampoline<MethodEntryOneRefDelegate>();
            var registered = new List<object?>();
            // The names are registered before Apply, so the first redirected call is already
            // recognised.
            lock (Sync)
            {
                foreach (var target in resolvedTargets.Where(target => target.MethodPointer == resolved.MethodPointer))
                {
                    plugin._earlyBattleHandlerOneRefMethodNames[target.MethodInfo] = target.MethodName;
                    registered.Add(target.MethodName);
                }
            }

            detour.Apply();
            plugin._earlyBattleHandlerOneRefDetour = detour;
            WriteJson("probe_method_entry_hook_installed", new Dictionary<string, object?>
            {
                ["target"] = "early_battle_handler_one_ref",
                ["className"] = resolved.ClassName,
                ["methodName"] = resolved.MethodName,
                ["methodInfo"] = PtrString(resolved.MethodInfo),
                ["methodPointer"] = PtrString(resolved.MethodPointer),
                ["registeredMethods"] = registered,
                ["attempt"] = plugin._earlyBattleHandlerOneRefHookAttempts,
                ["hookMode"] = "early_battle_handler_native_filtered_detour",
            });
        }
        catch (Exception ex)
        {
            plugin._earlyBattleHandlerOneRefDetour = null;
            plugin._earlyBattleHandlerOneRefOriginal = null;
            plugin._earlyBattleHandlerOneRefHook = null;
            lock (Sync)
            {
                plugin._earlyBattleHandlerOneRefMethodNames.Clear();
            }

            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "method_entry_hook_install_failed",
                ["target"] = "early_battle_handler_one_ref",
                ["message"] = $"{ex.GetType().Name}: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// Patches one game method, found by its type's simple name among the loaded assemblies, with
    /// HarmonyTargetHitPrefix. Each failure adds "key:reason" to errors.
    /// </summary>
    private static void TryPatchByName(Plugin plugin, string typeName, string methodName, string key, ref int installed, List<string> errors)
    {
        var type = FindLoadedType(typeName);
        var method = FindDeclaredMethod(type, methodName);
        if (method == null)
        {
            errors.Add(key + (type == null ? ":type_not_found" : ":method_not_found"));
            return;
        }

        try
        {
            plugin._harmony!.Patch(method, prefix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(HarmonyTargetHitPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
            installed++;
        }
        catch (Exception ex)
        {
            errors.Add($"{key}:{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Patches DealSkillData and DealSkillDataAsync once. Absent methods are retried on the next
    /// poll; a Patch that throws rules the path out for the session.
    /// </summary>
    private static void TryInstallDealSkillDataHarmonyPatches()
    {
        var plugin = _instance;
        if (plugin == null || plugin._dealSkillDataHarmonyPatched || plugin._dealSkillDataHarmonyUnsupported)
        {
            return;
        }

        plugin._dealSkillDataHarmonyPatchAttempts++;
        plugin._dealSkillDataHarmonyPatched = TryPatchHarmonyPrefixes(
            plugin,
            "deal_skill_data_harmony",
            new[] { "DealSkillData", "DealSkillDataAsync" },
            nameof(DealSkillDataHarmonyPrefix),
            plugin._dealSkillDataHarmonyPatchAttempts,
            out var failed);
        if (failed)
        {
            plugin._dealSkillDataHarmonyUnsupported = true;
        }
    }

    /// <summary>
    /// The same shape for OnEnterBattle and S2C_OnRoundStart. The worker checks only Patched, so
    /// Unsupported is checked here.
    /// </summary>
    private static void TryInstallEarlyBattleHandlerHarmonyPatches()
    {
        var plugin = _instance;
        if (plugin == null || plugin._earlyBattleHandlerHarmonyPatched || plugin._earlyBattleHandlerHarmonyUnsupported)
        {
            return;
        }

        plugin._earlyBattleHandlerHarmonyPatchAttempts++;
        plugin._earlyBattleHandlerHarmonyPatched = TryPatchHarmonyPrefixes(
            plugin,
            "early_battle_handler_harmony",
            new[] { "OnEnterBattle", "S2C_OnRoundStart" },
            nameof(EarlyBattleHandlerContextPrefix),
            plugin._earlyBattleHandlerHarmonyPatchAttempts,
            out var failed);
        if (failed)
        {
            plugin._earlyBattleHandlerHarmonyUnsupported = true;
        }
    }

    /// <summary>
    /// Patches the named Battle_Handler methods with one of Plugin's prefixes and writes the
    /// attempt record. Returns true when at least one method is patched; failed is set when a
    /// Patch call threw.
    /// </summary>
    private static bool TryPatchHarmonyPrefixes(Plugin plugin, string target, string[] methodNames, string prefixName, int attempt, out bool failed)
    {
        failed = false;
        var type = FindLoadedType("Battle_Handler");
        var prefix = new HarmonyMethod(typeof(Plugin).GetMethod(prefixName, BindingFlags.NonPublic | BindingFlags.Static));
        var patched = new List<string>();
        var missing = new List<string>();
        foreach (var methodName in methodNames)
        {
            var method = FindDeclaredMethod(type, methodName);
            if (method == null)
            {
                missing.Add(type == null ? "Battle_Handler" : methodName);
                continue;
            }

            try
            {
                plugin._harmony!.Patch(method, prefix: prefix);
                patched.Add(methodName);
            }
            catch (Exception ex)
            {
                failed = true;
                WriteJson("probe_error", new Dictionary<string, object?>
                {
                    ["code"] = target + "_patch_failed",
                    ["method"] = methodName,
                    ["message"] = $"{ex.GetType().Name}: {ex.Message}",
                });
            }
        }

        WriteJson("probe_patch_attempt", new Dictionary<string, object?>
        {
            ["target"] = target,
            ["attempt"] = attempt,
            ["installed"] = patched.Count,
            ["patched"] = patched,
            ["missing"] = missing,
        });
        return patched.Count > 0;
    }

    /// <summary>
    /// The first loaded type with this simple name, or null.
    /// </summary>
    private static Type? FindLoadedType(string typeName)
    {
        return AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(GetTypesSafe)
            .FirstOrDefault(type => type != null && type.Name == typeName);
    }

    /// <summary>
    /// The first method with this name that the type itself declares, or null.
    /// </summary>
    private static MethodInfo? FindDeclaredMethod(Type? type, string methodName)
    {
        return type?.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .FirstOrDefault(candidate => candidate.Name == methodName);
    }
}
