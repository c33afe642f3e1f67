/*
 * Finds match, map, round, hero and settlement context in the game's types in two ways, and turns
 * each hit into a scored dictionary for the JSON-lines log. The native path walks the runtime
 * domain's assemblies, keeps only candidate images, reads up to 24,000 classes per image and
 * filters class, field and method names against a fixed term list. The managed path does the same
 * with reflection over fields, properties and methods. Both paths pass their names through
 * NativeContextRoles and NativeContextScore, so one role table and one set of weights ranks either
 * kind of candidate. DescribeObject and its helpers dump a live object's fields to a bounded
 * depth, and WriteJson serializes payloads with ToJson and appends them under the shared Sync
 * lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using MonoMod.RuntimeDetour;

namespace BidKingVisibleProbe;

public sealed partial class Plugin : BasePlugin
{
    /// <summary>
    /// Lists every loaded image with its name, class count and scripts flag. Any native failure
    /// before the loop returns an empty list rather than throwing, so callers only need to handle
    /// "no images".
    /// </summary>
    private static List<RuntimeImageInfo> TryCollectRuntimeImages()
    {
        var output = new List<RuntimeImageInfo>();
        var domain = Il2CppNative.DomainGet();
        if (domain == IntPtr.Zero)
        {
            return output;
        }
        // A failed attach is ignored and the scan still goes ahead; the calls that follow are
        // wrapped so that a failure there ends the scan quietly.
        try
        {
            Il2CppNative.ThreadAttach(domain);
        }
        catch
        {
        }

        nint assemblies;
        nuint assemblyCount;
        try
        {
            assemblies = Il2CppNative.DomainGetAssemblies(domain, out assemblyCount);
        }
        catch
        {
            return output;
        }

        // The native count is converted before the loop so that a zero count, or a null array
        // pointer, returns the empty list before any memory is read.
        var count = SafeSizeT(assemblyCount);
        if (assemblies == IntPtr.Zero || count == 0)
        {
            return output;
        }

        // The number of assemblies read is capped at 512, so a corrupt or huge count cannot walk
        // past a bounded number of slots.
        var length = Math.Min(count, 512);
        for (var i = 0; i < length; i += 1)
        {
            // The assemblies value is a native array of pointers, so slot i sits at byte offset i
            // * IntPtr.Size; on 64-bit, slot 3 is at byte 24.
            var assembly = Marshal.ReadIntPtr(assemblies, i * IntPtr.Size);
            if (assembly == IntPtr.Zero)
            {
                continue;
            }

            nint image;
            try
            {
                image = Il2CppNative.AssemblyGetImage(assembly);
            }
            catch
            {
                // One unreadable assembly is skipped and the others are still listed.
                continue;
            }
            if (image == IntPtr.Zero)
            {
                continue;
            }

            // When the native name can't be read, a synthetic name such as "image_7" keeps the
            // entry and its index usable in the log.
            var name = ReadAnsi(Il2CppNative.ImageGetName(image)) ?? ("image_" + i);
            output.Add(new RuntimeImageInfo
            {
                Index = i,
                Image = image,
                Name = name,
                ClassCount = TryGetImageClassCount(image),
                ScriptsCandidate = IsContextScanAssembly(name),
            });
        }
        return output;
    }

    /// <summary>
    /// Tests the Static bit (FieldAttributes.Static) in the native field flags. A flags read that
    /// throws is reported as non-static, so callers treat that field as an instance field.
    /// </summary>
    private static bool IsStaticField(nint field)
    {
        try
        {
            return (Il2CppNative.FieldGetFlags(field) & (uint)FieldAttributes.Static) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a static field as a 32-bit int. It allocates an 8-byte buffer and zeroes all of it
    /// first, so any bytes the native write leaves untouched read as 0. Only the low 4 bytes are
    /// returned, and the buffer is freed even when the native call throws.
    /// </summary>
    private static int ReadStaticInt32(nint field)
    {
        var buffer = Marshal.AllocHGlobal(8);
        try
        {
            Marshal.WriteInt64(buffer, 0);
            Il2CppNative.FieldStaticGetValue(field, buffer);
            return Marshal.ReadInt32(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Fills the caller's candidates list from native class metadata and reports how many classes
    /// were read and how many matched. message ends as "ok" on success or as a short failure code;
    /// the codes are plain text values and are never thrown. Candidates added before an exception
    /// stay in the list, because the outer catch only records the message.
    /// </summary>
    private static void CollectRuntimeContextCandidates(
        List<Dictionary<string, object?>> candidates,
        out int scannedTypeCount,
        out int matchedTypeCount,
        out string? message)
    {
        scannedTypeCount = 0;
        matchedTypeCount = 0;
        // The empty message covers the case where none of the later exits set it.
        message = "";
        try
        {
            var domain = Il2CppNative.DomainGet();
            if (domain == IntPtr.Zero)
            {
                message = "domain_unavailable";
                return;
            }
            try
            {
                Il2CppNative.ThreadAttach(domain);
            }
            catch
            {
            }

            // Repeats the domain and assembly walk of TryCollectRuntimeImages, but each early exit
            // records a reason in message instead of returning silently.
            nint assemblies;
            nuint assemblyCount;
            try
            {
                assemblies = Il2CppNative.DomainGetAssemblies(domain, out assemblyCount);
            }
            catch (Exception ex)
            {
                message = $"domain_get_assemblies_failed:{ex.GetType().Name}";
                return;
            }
            var count = SafeSizeT(assemblyCount);
            if (assemblies == IntPtr.Zero || count <= 0)
            {
                message = "no_domain_assemblies";
                return;
            }

            var length = Math.Min(count, 512);
            for (var i = 0; i < length; i += 1)
            {
                var assembly = Marshal.ReadIntPtr(assemblies, i * IntPtr.Size);
                if (assembly == IntPtr.Zero)
                {
                    continue;
                }

                nint image;
                try
                {
                    image = Il2CppNative.AssemblyGetImage(assembly);
                }
                catch
                {
                    continue;
                }
                if (image == IntPtr.Zero)
                {
                    continue;
                }

                var assemblyName = ReadAnsi(Il2CppNative.ImageGetName(image)) ?? ("image_" + i);
                // ClassCount is left at 0 in this probe object; the real count is read only for
                // images that pass IsCandidateImage.
                if (!IsCandidateImage(new RuntimeImageInfo
                {
                    Index = i,
                    Image = image,
                    Name = assemblyName,
                    ClassCount = 0,
                    ScriptsCandidate = IsContextScanAssembly(assemblyName),
                }))
                {
                    continue;
                }

                var classCount = TryGetImageClassCount(image);
                // At most 24,000 classes per image are read, which bounds the time spent on very
                // large images.
                var classLimit = Math.Min(classCount, 24_000);
                for (var classIndex = 0; classIndex < classLimit; classIndex += 1)
                {
                    nint klass;
                    try
                    {
                        klass = Il2CppNative.ImageGetClass(image, (UIntPtr)classIndex);
                    }
                    catch
                    {
                        continue;
                    }
                    if (klass == IntPtr.Zero)
                    {
                        continue;
                    }

                    // scannedTypeCount counts every class pointer that is not null, whether or not
                    // it matches, so the ratio of matched to scanned stays meaningful.
                    scannedTypeCount += 1;
                    var item = DescribeRuntimeContextCandidateType(assemblyName, classIndex, klass);
                    if (item == null)
                    {
                        continue;
                    }
                    matchedTypeCount += 1;
                    candidates.Add(item);
                }
            }
            message = "ok";
        }
        catch (Exception ex)
        {
            message = $"runtime_context_scan_failed:{ex.GetType().Name}:{ex.Message}";
        }
    }

    /// <summary>
    /// Builds the log record for one native class, or returns null when its name, fields and
    /// methods all miss the runtime term list. The score and roles are computed from the full field
    /// and method lists before they are trimmed, so trimming changes only what is logged, not the
    /// ranking.
    /// </summary>
    private static Dictionary<string, object?>? DescribeRuntimeContextCandidateType(
        string assemblyName,
        int classIndex,
        nint klass)
    {
        var typeName = TryReadClassQualifiedNameFromClassPointer(klass);
        // A class whose qualified name can't be read is dropped, since every later step matches
        // against that name.
        if (string.IsNullOrEmpty(typeName))
        {
            return null;
        }

        var matchedTerms = MatchedRuntimeContextTerms(typeName);
        var fields = ReadRuntimeContextFieldNames(klass);
        var methods = ReadRuntimeContextMethodNames(klass);
        if (matchedTerms.Count == 0 && fields.Count == 0 && methods.Count == 0)
        {
            return null;
        }
        var roles = NativeContextRoles(typeName, fields, methods);
        var score = NativeContextScore(typeName, matchedTerms, fields, methods);

        return new Dictionary<string, object?>
        {
            ["source"] = "il2cpp_runtime",
            ["image"] = assemblyName,
            ["classIndex"] = classIndex,
            ["type"] = typeName,
            ["nativeContextScore"] = score,
            ["nativeContextRoles"] = roles,
            ["matchedTerms"] = matchedTerms,
            ["fields"] = TrimStringList(fields, 32),
            ["methods"] = TrimStringList(methods, 32),
        };
    }

    /// <summary>
    /// Collects the names of a class's methods that contain any runtime context term. The iter
    /// token starts at zero and is passed back by reference on each call; a zero method pointer
    /// ends the list. The 512-step guard counts every method, matching or not, so classes with more
    /// methods are cut short. Any exception keeps the names gathered so far.
    /// </summary>
    private static List<string> ReadRuntimeContextMethodNames(nint klass)
    {
        var names = new List<string>();
        try
        {
            var iter = IntPtr.Zero;
            var guard = 0;
            while (guard < 512)
            {
                guard += 1;
                var method = Il2CppNative.ClassGetMethods(klass, ref iter);
                if (method == IntPtr.Zero)
                {
                    break;
                }
                var name = ReadAnsi(Il2CppNative.MethodGetName(method));
                if (string.IsNullOrEmpty(name) || !IsRuntimeContextMethodName(name))
                {
                    continue;
                }
                names.Add(name);
            }
        }
        catch
        {
        }
        return names;
    }

    /// <summary>
    /// Collects matching field names the same way as ReadRuntimeContextMethodNames, with the same
    /// 512-step guard, and tags each name with its byte offset when the offset is plausible.
    /// </summary>
    private static List<string> ReadRuntimeContextFieldNames(nint klass)
    {
        var names = new List<string>();
        try
        {
            var iter = IntPtr.Zero;
            var guard = 0;
            while (guard < 512)
            {
                guard += 1;
                var field = Il2CppNative.ClassGetFields(klass, ref iter);
                if (field == IntPtr.Zero)
                {
                    break;
                }
                var name = ReadAnsi(Il2CppNative.FieldGetName(field));
                if (string.IsNullOrEmpty(name) || !IsRuntimeContextFieldName(name))
                {
                    continue;
                }
                var offset = SafeSizeT(Il2CppNative.FieldGetOffset(field));
                // Only offsets from 0 up to 0xFFF (4095) are appended. A field "mapId" at offset
                // 24 is logged as "mapId@24", while an offset out of that range leaves the bare
                // name.
                names.Add(offset >= 0 && offset < 0x1000 ? $"{name}@{offset}" : name);
            }
        }
        catch
        {
        }
        return names;
    }

    /// <summary>
    /// Null names become empty and match nothing; the test is a lowercase substring check, so
    /// "Assembly-CSharp.dll" matches "assembly-csharp".
    /// </summary>
    private static bool IsContextScanAssembly(string assemblyName)
    {
        var normalized = (assemblyName ?? "").ToLowerInvariant();
        return normalized.Contains("scripts")
            || normalized.Contains("assembly-csharp")
            || normalized.Contains("hybrid")
            || normalized.Contains("hotupdate")
            || normalized.Contains("protodata");
    }

    /// <summary>
    /// The managed-reflection counterpart of DescribeRuntimeContextCandidateType. It uses the
    /// broader ContextScanTerms list and returns null when nothing matches. Each reflection step
    /// has its own catch, so a failure listing properties, for example, still keeps the fields and
    /// methods found.
    /// </summary>
    private static Dictionary<string, object?>? DescribeContextCandidateType(
        string assemblyName,
        Type type)
    {
        var typeName = type.FullName ?? type.Name;
        var matchedTerms = MatchedContextTerms(typeName);
        var fields = new List<string>();
        var properties = new List<string>();
        var methods = new List<string>();

        try
        {
            foreach (var field in GetAllFields(type))
            {
                // A static field is kept only when its own name matches; an instance field can
                // also qualify through the name of its type.
                if (field.IsStatic && !IsContextFieldName(field.Name)) continue;
                if (!IsContextFieldName(field.Name) &&
                    !IsContextFieldName(field.FieldType.FullName ?? field.FieldType.Name))
                {
                    continue;
                }
                fields.Add($"{field.FieldType.FullName ?? field.FieldType.Name} {field.Name}");
            }
        }
        catch { }

        try
        {
            foreach (var property in type.GetProperties(
                         BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                if (!IsContextFieldName(property.Name) &&
                    !IsContextFieldName(property.PropertyType.FullName ?? property.PropertyType.Name))
                {
                    continue;
                }
                properties.Add($"{property.PropertyType.FullName ?? property.PropertyType.Name} {property.Name}");
            }
        }
        catch { }

        try
        {
            foreach (var method in type.GetMethods(
                         BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static |
                         BindingFlags.DeclaredOnly))
            {
                // IsSpecialName excludes property accessors and operators, so getters already
                // listed as properties don't appear a second time as methods.
                if (method.IsSpecialName) continue;
                if (!IsContextMethodName(method.Name)) continue;
                var parameters = DescribeParameters(method);
                methods.Add($"{method.ReturnType.FullName ?? method.ReturnType.Name} {method.Name}({parameters})");
            }
        }
        catch { }

        if (matchedTerms.Count == 0 && fields.Count == 0 && properties.Count == 0 && methods.Count == 0)
        {
            return null;
        }

        // Fields, properties and methods are all treated as role text. The methods are passed a
        // second time as well, but roles go into a SortedSet, so a role found twice is weighted
        // only once.
        var fieldLike = fields.Concat(properties).Concat(methods).ToList();
        var roles = NativeContextRoles(typeName, fieldLike, methods);
        var score = NativeContextScore(typeName, matchedTerms, fieldLike, methods);
        return new Dictionary<string, object?>
        {
            ["assembly"] = assemblyName,
            ["type"] = typeName,
            ["source"] = "managed_reflection",
            ["nativeContextScore"] = score,
            ["nativeContextRoles"] = roles,
            ["matchedTerms"] = matchedTerms,
            ["fields"] = TrimStringList(fields, 24),
            ["properties"] = TrimStringList(properties, 16),
            ["methods"] = TrimStringList(methods, 24),
        };
    }

    /// <summary>
    /// Returns every term found as a case-insensitive substring, not only the first one. "roomUid"
    /// yields "room", "roomUid" and "uid", which is three terms and adds 6 to the score.
    /// </summary>
    private static List<string> MatchedContextTerms(string text)
    {
        var output = new List<string>();
        foreach (var term in ContextScanTerms())
        {
            if ((text ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                output.Add(term);
            }
        }
        return output;
    }

    /// <summary>
    /// Reads a candidate's score back out of its dictionary by turning the boxed value into text
    /// and parsing it, so a stored int 72 comes back as 72. A null candidate, a missing key or text
    /// that won't parse counts as 0.
    /// </summary>
    private static int NativeContextCandidateScore(Dictionary<string, object?>? candidate)
    {
        if (candidate != null &&
            candidate.TryGetValue("nativeContextScore", out var value) &&
            int.TryParse(Convert.ToString(value), out var score))
        {
            return score;
        }
        return 0;
    }

    /// <summary>
    /// Adds the role weights to 2 points per matched term, counting at most 12 terms, then applies
    /// bonuses for the type name. For example, "Game.BattleManager" with field "roomUid@16" gets
    /// match_identity 32 + room 14 from the field, 2 for its one runtime term "BattleManager", 8
    /// for "manager" and 16 for "battle", for a total of 72.
    /// </summary>
    private static int NativeContextScore(
        string typeName,
        IEnumerable<string>? matchedTerms,
        IEnumerable<string>? fields,
        IEnumerable<string>? methods)
    {
        // Roles are computed again here from the same inputs the callers use, so the score always
        // matches the roles logged beside it.
        var roles = NativeContextRoles(typeName, fields, methods);
        var score = 0;
        foreach (var role in roles)
        {
            score += NativeContextRoleWeight(role);
        }
        var matchedCount = matchedTerms?.Count() ?? 0;
        score += Math.Min(matchedCount, 12) * 2;
        var normalizedType = (typeName ?? "").ToLowerInvariant();
        if (normalizedType.Contains("handler") || normalizedType.Contains("manager") ||
            normalizedType.Contains("context") || normalizedType.Contains("data"))
        {
            score += 8;
        }
        if (normalizedType.Contains("battle") || normalizedType.Contains("room") || normalizedType.Contains("match"))
        {
            score += 16;
        }
        // Names containing proto, skill or item lose 8 points; they can still rank high through
        // their roles.
        if (normalizedType.Contains("proto") || normalizedType.Contains("skill") || normalizedType.Contains("item"))
        {
            score -= 8;
        }
        return score;
    }

    /// <summary>
    /// Merges the roles found in the type name, field texts and method texts into a sorted,
    /// duplicate-free list, so the logged role order is the same from run to run.
    /// </summary>
    private static List<string> NativeContextRoles(
        string typeName,
        IEnumerable<string>? fields,
        IEnumerable<string>? methods)
    {
        var roles = new SortedSet<string>(StringComparer.Ordinal);
        AddNativeContextRoles(roles, typeName);
        foreach (var field in fields ?? Array.Empty<string>())
        {
            AddNativeContextRoles(roles, field);
        }
        foreach (var method in methods ?? Array.Empty<string>())
        {
            AddNativeContextRoles(roles, method);
        }
        return roles.ToList();
    }

    /// <summary>
    /// All tests are lowercase substring checks on one text, and one text can add several roles.
    /// "roomUid" adds both match_identity and room, and any text containing "hero" adds hero.
    /// </summary>
    private static void AddNativeContextRoles(SortedSet<string> roles, string? text)
    {
        var normalized = (text ?? "").ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized)) return;
        if (normalized.Contains("mapcid") || normalized.Contains("mapid") ||
            normalized.Contains("gamemap") || normalized.Contains("matchmap") ||
            normalized.Contains("bidmap") || normalized.Contains("loadingmap"))
        {
            roles.Add("map");
        }
        if (normalized.Contains("curgameuid") || normalized.Contains("gameuid") ||
            normalized.Contains("roomuid") || normalized.Contains("battleuid") ||
            normalized.Contains("matchuid") || normalized.Contains("matchid") ||
            normalized.Contains("roomid"))
        {
            roles.Add("match_identity");
        }
        if (normalized.Contains("room"))
        {
            roles.Add("room");
        }
        if (normalized.Contains("herocid") || normalized.Contains("heroid") || normalized.Contains("hero"))
        {
            roles.Add("hero");
        }
        if (normalized.Contains("roundnum") || normalized.Contains("curround") ||
            normalized.Contains("currentround") || normalized.Contains("roundstart") ||
            normalized.Contains("round_start"))
        {
            roles.Add("round");
        }
        if (normalized.Contains("isinbattle") || normalized.Contains("inbattle") ||
            normalized.Contains("battlephase") || normalized.Contains("gamestart") ||
            normalized.Contains("game_start") || normalized.Contains("gameover") ||
            normalized.Contains("game_over"))
        {
            roles.Add("battle_phase");
        }
        // Matching "settle" already covers "settlement", and "result" matches any name that
        // contains it, such as "BattleResult".
        if (normalized.Contains("settle") || normalized.Contains("settlement") ||
            normalized.Contains("result") || normalized.Contains("winner") ||
            normalized.Contains("winplayer") || normalized.Contains("profit") ||
            normalized.Contains("finalbid") || normalized.Contains("bidprice") ||
            normalized.Contains("loot"))
        {
            roles.Add("settlement");
        }
    }

    /// <summary>
    /// The weights set the ranking order: a map role outweighs a match identity, which outweighs
    /// the battle phase, and so on down to settlement. The fallback weight of 1 applies only to a
    /// role name that isn't in this table.
    /// </summary>
    private static int NativeContextRoleWeight(string role)
    {
        return role switch
        {
            "map" => 34,
            "match_identity" => 32,
            "battle_phase" => 24,
            "round" => 22,
            "hero" => 18,
            "room" => 14,
            "settlement" => 10,
            _ => 1,
        };
    }

    /// <summary>
    /// A managed field or type name counts as context when any ContextScanTerms entry occurs in it;
    /// broad terms such as "value" or "game" make this match widely.
    /// </summary>
    private static bool IsContextFieldName(string? name)
    {
        return MatchedContextTerms(name).Count > 0;
    }

    /// <summary>
    /// Managed methods use their own lowercase keyword list and not ContextScanTerms. "win" alone
    /// matches any method whose name contains it, which also covers "winner".
    /// </summary>
    private static bool IsContextMethodName(string? name)
    {
        var normalized = (name ?? "").ToLowerInvariant();
        return normalized.Contains("settle") || normalized.Contains("settlement") ||
               normalized.Contains("gameover") || normalized.Contains("game_over") ||
               normalized.Contains("roundstart") || normalized.Contains("round_start") ||
               normalized.Contains("auction") || normalized.Contains("bid") ||
               normalized.Contains("result") || normalized.Contains("room") ||
               normalized.Contains("map") || normalized.Contains("warehouse") ||
               normalized.Contains("ware_house") || normalized.Contains("battle") ||
               normalized.Contains("player") || normalized.Contains("winner") ||
               normalized.Contains("win") || normalized.Contains("profit");
    }

    /// <summary>
    /// Does the same all-terms substring match as MatchedContextTerms, but against the narrower
    /// runtime list, which is used for native classes, fields and methods.
    /// </summary>
    private static List<string> MatchedRuntimeContextTerms(string? text)
    {
        var output = new List<string>();
        foreach (var term in RuntimeContextScanTerms())
        {
            if ((text ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                output.Add(term);
            }
        }
        return output;
    }

    private static bool IsRuntimeContextFieldName(string? name)
    {
        return MatchedRuntimeContextTerms(name).Count > 0;
    }

    private static bool IsRuntimeContextMethodName(string? name)
    {
        return MatchedRuntimeContextTerms(name).Count > 0;
    }

    /// <summary>
    /// Terms are matched ignoring case, so the entries that differ only in case, such as
    /// "CurGameUid" and "curGameUid", match the same names and both appear in matchedTerms.
    /// </summary>
    private static string[] RuntimeContextScanTerms()
    {
        return new[]
        {
            "mapCid", "mapId", "gameMapId", "gameMatchMapId", "roomUid", "CurGameUid", "curGameUid",
            "gameUid", "battleUid", "matchUid", "matchId", "roomId", "battleId", "playerUid", "userUid",
            "bidderUid", "uuid", "heroCid", "heroId", "roundNum", "curRound", "currentRound",
            "isInBattle", "inBattle", "BattlePhase", "EnterBattle", "OnEnterBattle", "EnterBattleNotify",
            "S2C_OnRoundStart", "S2C_OnGameOver", "GameOver", "RoomGameOver",
            "Settle", "Settlement", "SettleData", "Auction", "Bid", "BidPrice", "FinalBid", "Loot",
            "Profit", "Winner", "WinPlayer", "Warehouse", "WareHouse", "BattleGrid", "BattleResult",
            "Battle_Handler", "Battle_Main", "BattleManager", "BattleContext", "BattleState",
            "RoomData", "GameRoom", "GameSkillData",
        };
    }

    /// <summary>
    /// Short entries such as "uid", "game" and "value" make the managed scan much broader than the
    /// runtime scan, and each one that hits adds 2 points.
    /// </summary>
    private static string[] ContextScanTerms()
    {
        return new[]
        {
            "map", "mapCid", "mapId", "room", "roomUid", "curGameUid", "gameUid", "battleUid", "matchUid",
            "matchId", "battleId", "uid", "uuid", "user", "player", "hero", "heroCid", "round", "roundNum",
            "curRound", "currentRound", "inBattle", "isInBattle", "battle", "game", "enterBattle",
            "gameOver", "settle", "settlement", "result", "auction", "bid", "price", "value", "profit",
            "win", "winner", "warehouse", "wareHouse", "inventory", "grid", "item", "loot", "final",
        };
    }

    /// <summary>
    /// Adds "Assembly:Type" entries for every type whose short or full name contains the needle,
    /// ignoring case, then tries an exact lookup by full name. A type found both ways is listed
    /// twice. Failures from the exact lookup are added to loadFailures instead of being thrown.
    /// </summary>
    private static void TryCollectTypeMatch(Assembly assembly, string needle, List<string> output,
        List<string> loadFailures)
    {
        foreach (var type in GetTypesSafe(assembly))
        {
            // GetTypesSafe can return partially loaded arrays that contain null slots, which are
            // skipped here.
            if (type == null) continue;
            if (type.Name.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                (type.FullName ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                output.Add(assembly.GetName().Name + ":" + (type.FullName ?? type.Name));
            }
        }
        try
        {
            var exact = assembly.GetType(needle, throwOnError: false, ignoreCase: true);
            if (exact != null)
            {
                output.Add(assembly.GetName().Name + ":" + (exact.FullName ?? exact.Name));
            }
        }
        catch (ReflectionTypeLoadException ex)
        {
            if (ex.LoaderExceptions != null)
            {
                foreach (var loaderEx in ex.LoaderExceptions)
                {
                    if (loaderEx != null)
                    {
                        loadFailures.Add($"{assembly.GetName().Name}:{loaderEx.GetType().Name}:{loaderEx.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            loadFailures.Add($"{assembly.GetName().Name}:{ex.GetType().Name}:{ex.Message}");
        }
    }

    /// <summary>
    /// On a partial load failure, returns the types that did load, which can include nulls. Any
    /// other failure returns an empty array, so callers can always run foreach over the result.
    /// </summary>
    private static Type[] GetTypesSafe(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types ?? Array.Empty<Type>();
        }
        catch
        {
            return Array.Empty<Type>();
        }
    }

    /// <summary>
    /// Returns the same list instance when it is already within the limit, and otherwise a copy of
    /// the first limit entries.
    /// </summary>
    private static List<string> TrimStringList(List<string> input, int limit)
    {
        if (input.Count <= limit)
        {
            return input;
        }
        return input.GetRange(0, limit);
    }

    /// <summary>
    /// Describes a live object as a dictionary with its type name and, for scalars, the value
    /// itself. For native-backed objects it adds the pointer in hex. Depth counts down through
    /// DescribeFieldValue, which takes one more level off: DescribeObject(x, 2) describes x's
    /// fields at depth 1, and a nested object there is described at depth 0, which means type and
    /// pointer only.
    /// </summary>
    private static object? DescribeObject(object? value, int depth)
    {
        if (value == null)
        {
            return null;
        }

        var type = value.GetType();
        var output = new Dictionary<string, object?>
        {
            ["type"] = type.FullName ?? type.Name,
        };
        if (IsScalar(type))
        {
            output["value"] = value;
            return output;
        }
        if (value is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase native)
        {
            try
            {
                // A pointer read that throws only drops the nativePointer key; the rest of the
                // description is still built.
                output["nativePointer"] = native.Pointer.ToString("x");
            }
            catch
            {
            }
        }
        if (depth <= 0)
        {
            return output;
        }

        output["fields"] = DescribeFields(value, depth - 1);
        output["lists"] = DescribeLikelyLists(value, depth - 1);
        return output;
    }

    /// <summary>
    /// Reads only instance fields whose names pass IsInterestingField. A read that throws is logged
    /// as a "&lt;read_error:ExceptionName&gt;" string under that field's name, so one bad field
    /// doesn't stop the others.
    /// </summary>
    private static Dictionary<string, object?> DescribeFields(object value, int depth)
    {
        var output = new Dictionary<string, object?>();
        var type = value.GetType();
        foreach (var field in GetAllFields(type))
        {
            if (field.IsStatic)
            {
                continue;
            }
            var name = field.Name;
            if (!IsInterestingField(name))
            {
                continue;
            }
            try
            {
                var fieldValue = field.GetValue(value);
                output[name] = DescribeFieldValue(fieldValue, depth);
            }
            catch (Exception ex)
            {
                output[name] = "<read_error:" + ex.GetType().Name + ">";
            }
        }
        return output;
    }

    /// <summary>
    /// Returns scalars as they are and samples collections, but treats strings as scalars and not
    /// as character sequences. Other objects become a bare type name at depth 0, or a recursive
    /// description one level shallower.
    /// </summary>
    private static object? DescribeFieldValue(object? value, int depth)
    {
        if (value == null)
        {
            return null;
        }
        var type = value.GetType();
        if (IsScalar(type))
        {
            return value;
        }
        if (value is IEnumerable enumerable && value is not string)
        {
            return DescribeEnumerable(enumerable, depth);
        }
        return depth <= 0
            ? new Dictionary<string, object?> { ["type"] = type.FullName ?? type.Name }
            : DescribeObject(value, depth - 1);
    }

    /// <summary>
    /// Samples instance fields whose lowercase names contain "datas", "list", "grid" or "item" and
    /// that hold a collection other than a string. A field holding null or a non-collection is left
    /// out of the result entirely.
    /// </summary>
    private static object? DescribeLikelyLists(object value, int depth)
    {
        var output = new Dictionary<string, object?>();
        var type = value.GetType();
        foreach (var field in GetAllFields(type))
        {
            if (field.IsStatic)
            {
                continue;
            }
            var name = field.Name.ToLowerInvariant();
            if (!(name.Contains("datas") || name.Contains("list") || name.Contains("grid") || name.Contains("item")))
            {
                continue;
            }
            try
            {
                var raw = field.GetValue(value);
                if (raw is IEnumerable enumerable && raw is not string)
                {
                    output[field.Name] = DescribeEnumerable(enumerable, depth);
                }
            }
            catch (Exception ex)
            {
                output[field.Name] = "<read_error:" + ex.GetType().Name + ">";
            }
        }
        return output;
    }

    /// <summary>
    /// Describes at most the first 12 items of a collection, each at the same depth with no extra
    /// decrement. sampleCount is the number sampled, so a list of 40 items reports 12, not 40.
    /// </summary>
    private static object DescribeEnumerable(IEnumerable enumerable, int depth)
    {
        var values = new List<object?>();
        var count = 0;
        foreach (var item in enumerable)
        {
            if (count >= 12)
            {
                break;
            }
            values.Add(DescribeObject(item, depth));
            count += 1;
        }
        return new Dictionary<string, object?>
        {
            ["sampleCount"] = count,
            ["items"] = values,
        };
    }

    /// <summary>
    /// Walks from the type up through each base type. DeclaredOnly makes every level return only
    /// its own fields, so private fields of base classes are included and no field appears twice.
    /// Static fields are listed too; callers that want instance fields alone skip them.
    /// </summary>
    private static IEnumerable<FieldInfo> GetAllFields(Type type)
    {
        for (var current = type; current != null; current = current.BaseType!)
        {
            foreach (var field in current.GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static |
                BindingFlags.DeclaredOnly))
            {
                yield return field;
            }
        }
    }

    /// <summary>
    /// Keeps fields whose lowercase names contain any of these keywords. Short keys such as "pos",
    /// "type" and "uid" match many names, so this check admits generously.
    /// </summary>
    private static bool IsInterestingField(string name)
    {
        var lowered = name.ToLowerInvariant();
        return lowered.Contains("item") || lowered.Contains("grid") || lowered.Contains("size") ||
               lowered.Contains("rank") || lowered.Contains("pos") || lowered.Contains("price") ||
               lowered.Contains("type") || lowered.Contains("quality") || lowered.Contains("quility") ||
               lowered.Contains("cid") || lowered.Contains("uid") || lowered.Contains("box") ||
               lowered.Contains("round") || lowered.Contains("hero") || lowered.Contains("map") ||
               lowered.Contains("room") || lowered.Contains("battle") || lowered.Contains("game");
    }

    /// <summary>
    /// decimal and string are counted as scalars next to the primitives and enums, so they are
    /// logged as values and never walked as objects.
    /// </summary>
    private static bool IsScalar(Type type)
    {
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);
    }

    /// <summary>
    /// Formats parameters as "Type name" pairs separated by commas. If reading the parameters
    /// throws, an empty list is shown rather than failing the whole method description.
    /// </summary>
    private static string DescribeParameters(MethodBase method)
    {
        try
        {
            var parameters = method.GetParameters();
            var parts = new List<string>();
            foreach (var parameter in parameters)
            {
                parts.Add((parameter.ParameterType.FullName ?? parameter.ParameterType.Name) + " " + parameter.Name);
            }
            return string.Join(", ", parts);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Builds the log path in a fixed subfolder under the user's local application data folder and
    /// creates the folder if needed, so the first write can't fail for want of a directory.
    /// </summary>
    private static string ResolveLogPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(appData, "com.garratix.assistant", "runtime-capture");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "bidking-bepinex-visible-probe.jsonl");
    }

    /// <summary>
    /// Truncates the log to empty at the start of a session, so each session's file holds only its
    /// own lines. The UTF-8 encoder writes no byte-order mark, so every line parses as plain JSON.
    /// Failures are swallowed and logging goes on against whatever file exists.
    /// </summary>
    private static void ResetProbeLogForNewSession()
    {
        try
        {
            var dir = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Truncating under Sync keeps this reset from running in the middle of an append from
            // WriteJson.
            lock (Sync)
            {
                File.WriteAllText(_logPath, "", new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// When the file is over ProbeLogMaxBytes, the whole file is wiped rather than trimmed, so
    /// after a wipe only the newest lines remain. It takes no lock itself; WriteJson calls it while
    /// holding Sync, which keeps the check and the append that follows in one step.
    /// </summary>
    private static void EnsureProbeLogWithinLimit()
    {
        try
        {
            if (string.IsNullOrEmpty(_logPath) || !File.Exists(_logPath))
            {
                return;
            }
            var info = new FileInfo(_logPath);
            if (info.Length <= ProbeLogMaxBytes)
            {
                return;
            }
            File.WriteAllText(_logPath, "", new UTF8Encoding(false));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stamps kind, a UTC millisecond timestamp and, when a plugin instance exists, the session id
    /// and session start onto the caller's dictionary, which is changed in place. Serialization
    /// happens outside the lock and only the size check and the append happen inside it. Any
    /// failure drops that line without raising an error.
    /// </summary>
    private static void WriteJson(string kind, Dictionary<string, object?> payload)
    {
        try
        {
            payload["kind"] = kind;
            payload["ts_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var instance = _instance;
            if (instance != null)
            {
                payload["probeSessionId"] = instance._probeSessionId ?? "";
                payload["probeSessionStartedAtMs"] = instance._probeSessionStartedAtMs;
            }
            var line = ToJson(payload);
            lock (Sync)
            {
                EnsureProbeLogWithinLimit();
                File.AppendAllText(_logPath, line + Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hand-written JSON serializer. The order of checks matters: strings are tested before
    /// IEnumerable so they don't turn into arrays of characters, and IDictionary comes before
    /// IEnumerable so dictionaries become objects rather than arrays of entries. Anything left over
    /// is written as its quoted ToString text.
    /// </summary>
    private static string ToJson(object? value)
    {
        if (value == null)
        {
            return "null";
        }
        if (value is string s)
        {
            return "\"" + EscapeJson(s) + "\"";
        }
        if (value is bool b)
        {
            return b ? "true" : "false";
        }
        if (value is byte or sbyte or short or ushort or int or uint or long or ulong)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture)!;
        }
        if (value is float or double or decimal)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture)!;
        }
        if (value is IDictionary dict)
        {
            var parts = new List<string>();
            foreach (DictionaryEntry entry in dict)
            {
                // Keys are converted to text and quoted, so an int key 5 is written as "5",
                // keeping the output valid JSON.
                parts.Add(ToJson(Convert.ToString(entry.Key)) + ":" + ToJson(entry.Value));
            }
            return "{" + string.Join(",", parts) + "}";
        }
        if (value is IEnumerable enumerable)
        {
            var parts = new List<string>();
            foreach (var item in enumerable)
            {
                parts.Add(ToJson(item));
            }
            return "[" + string.Join(",", parts) + "]";
        }
        return ToJson(value.ToString());
    }

    /// <summary>
    /// Reads a NUL-terminated native string; a zero pointer gives null.
    /// </summary>
    private static string? ReadAnsi(IntPtr pointer)
    {
        return pointer == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(pointer);
    }

    /// <summary>
    /// Converts a native size to int, capping it at int.MaxValue.
    /// </summary>
    private static int SafeSizeT(nuint value)
    {
        return value > int.MaxValue ? int.MaxValue : (int)value;
    }

    private static int TryGetImageClassCount(IntPtr image)
    {
        try
        {
            return SafeSizeT(Il2CppNative.ImageGetClassCount(image));
        }
        catch
        {
            return 0;
        }
    }

    private static bool IsCandidateImage(RuntimeImageInfo image)
    {
        return image.ScriptsCandidate;
    }

    private static string QualifiedRuntimeName(string namespaceName, string className)
    {
        return string.IsNullOrEmpty(namespaceName) ? className : namespaceName + "." + className;
    }

    /// <summary>
    /// Escapes quotes, backslashes and control characters for ToJson.
    /// </summary>
    private static string EscapeJson(string value)
    {
        var builder = new StringBuilder(value.Length + 8);
        foreach (var c in value)
        {
            switch (c)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (c < ' ')
                    {
                        builder.Append("\\u").Append(((int)c).ToString("x4"));
                    }
                    else
                    {
                        builder.Append(c);
                    }
                    break;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Runs both candidate paths, native classes and the managed types of the context-scan
    /// assemblies, and writes one record with the best 420 by score, then type.
    /// </summary>
    private static void WriteContextCandidateScan(string label)
    {
        try
        {
            var candidates = new List<Dictionary<string, object?>>();
            CollectRuntimeContextCandidates(candidates, out var scannedTypeCount, out var matchedTypeCount, out var message);
            var managedMatchedTypeCount = 0;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var assemblyName = assembly.GetName().Name ?? "";
                if (!IsContextScanAssembly(assemblyName))
                {
                    continue;
                }

                foreach (var type in GetTypesSafe(assembly))
                {
                    var item = type == null ? null : DescribeContextCandidateType(assemblyName, type);
                    if (item != null)
                    {
                        managedMatchedTypeCount += 1;
                        candidates.Add(item);
                    }
                }
            }

            WriteJson("probe_context_scan", new Dictionary<string, object?>
            {
                ["label"] = label,
                ["runtimeScannedTypeCount"] = scannedTypeCount,
                ["runtimeMatchedTypeCount"] = matchedTypeCount,
                ["runtimeMessage"] = message,
                ["managedMatchedTypeCount"] = managedMatchedTypeCount,
                ["candidateCount"] = candidates.Count,
                ["candidates"] = candidates
                    .OrderByDescending(NativeContextCandidateScore)
                    .ThenBy(candidate => Convert.ToString(candidate.TryGetValue("type", out var value) ? value : ""), StringComparer.Ordinal)
                    .Take(420)
                    .ToList(),
            });
        }
        catch (Exception ex)
        {
            WriteJson("probe_error", new Dictionary<string, object?>
            {
                ["code"] = "context_candidate_scan_failed",
                ["message"] = ex.GetType().Name + ": " + ex.Message,
            });
        }
    }
}
