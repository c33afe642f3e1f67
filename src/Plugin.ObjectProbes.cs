/*
 * Reads the running game's IL2CPP objects straight from native memory and turns what it finds into
 * string-keyed dictionaries ("probes") that carry an accepted flag, a score and an evidence list.
 * Bidding-grid item records are found by walking an owner object's pointer-sized fields, following
 * List fields into their elements, and scoring each candidate against a fixed field layout. The
 * match-context probe reads its fields through offsets taken from a shared table under the Sync
 * lock, falling back to built-in offsets. Decimal candidates for an average statistic are filtered
 * against an integer anchor and then ranked, and the method-pointer helpers scan the
 * resolved-method table under the same lock. Read failures become zero, null or a rejected probe,
 * never an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;

namespace BidKingVisibleProbe;

public sealed partial class Plugin : BasePlugin
{
    private static Dictionary<string, object?>? SelectAggregateAverageDecimalCandidate(List<Dictionary<string, object?>>? candidates, int integerAnchor)
    {
        // The anchor is held in an AnchorFilterState so its instance methods can be passed
        // directly as the filter and tie-break delegates in the LINQ chain below.
        var anchorFilter = new AnchorFilterState();
        anchorFilter.IntegerAnchor = integerAnchor;
        if (candidates == null || candidates.Count == 0)
        {
            return null;
        }

        // Priority sorts first and anchor distance only breaks ties, so a skillData:string_decimal
        // candidate (42) beats an owner:float32 candidate (20) however close the latter is.
        // FirstOrDefault gives null when no candidate passes the filter.
        return candidates
            .Where(anchorFilter.IsSelectableAnchorMatch)
            .OrderByDescending(AggregateAverageDecimalCandidatePriority)
            .ThenBy(anchorFilter.DistanceToAnchor)
            .FirstOrDefault();
    }

    /// <summary>
    /// Adds a source weight (skillData 30, owner 12) to a value-type weight (string_decimal 12,
    /// float32 or double 8, any "int32_x" prefix 4), so the maximum is 42. The source match ignores
    /// case, but the value-type match is exact and case-sensitive. Missing keys read as empty
    /// strings and score 0.
    /// </summary>
    private static int AggregateAverageDecimalCandidatePriority(Dictionary<string, object?> candidate)
    {
        string source = Convert.ToString(candidate.TryGetValue("source", out object? sourceValue) ? sourceValue : "") ?? "";
        string valueType = Convert.ToString(candidate.TryGetValue("valueType", out object? valueTypeValue) ? valueTypeValue : "") ?? "";
        int priority = 0;
        if (string.Equals(source, "skillData", StringComparison.OrdinalIgnoreCase))
        {
            priority += 30;
        }
        else if (string.Equals(source, "owner", StringComparison.OrdinalIgnoreCase))
        {
            priority += 12;
        }

        if (valueType == "string_decimal")
        {
            priority += 12;
        }
        else if (valueType == "float32" || valueType == "double")
        {
            priority += 8;
        }
        else if (valueType.StartsWith("int32_x", StringComparison.Ordinal))
        {
            priority += 4;
        }
        return priority;
    }

    /// <summary>
    /// Invariant culture makes a string value such as "3.5" parse the same on every system locale.
    /// A missing key or a failed conversion returns 0.0, so a failure cannot be told apart from a
    /// real zero.
    /// </summary>
    private static double DecimalCandidateValue(Dictionary<string, object?>? candidate)
    {
        if (candidate == null || !candidate.TryGetValue("value", out object? value))
        {
            return 0.0;
        }
        try
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0.0;
        }
    }

    private static string DecimalCandidateSource(Dictionary<string, object?>? candidate)
    {
        if (candidate == null)
        {
            return "";
        }
        string source = Convert.ToString(candidate.TryGetValue("source", out object? sourceValue) ? sourceValue : "") ?? "";
        string valueType = Convert.ToString(candidate.TryGetValue("valueType", out object? valueTypeValue) ? valueTypeValue : "") ?? "";
        // Produces a label such as "skillData:float32", or the bare source when no value type is
        // recorded.
        return string.IsNullOrEmpty(valueType) ? source : source + ":" + valueType;
    }

    /// <summary>
    /// A non-positive anchor turns the check off. Otherwise the value matches if either its floor
    /// or its half-away-from-zero rounding equals the anchor. With anchor 3: 3.4 matches by floor,
    /// 2.6 and 2.5 match by rounding, and 2.4 matches neither.
    /// </summary>
    private static bool AggregateAverageDecimalMatchesAnchor(double value, int integerAnchor)
    {
        if (integerAnchor <= 0)
        {
            return true;
        }
        return (int)Math.Floor(value) == integerAnchor || (int)Math.Round(value, MidpointRounding.AwayFromZero) == integerAnchor;
    }

    /// <summary>
    /// Accepts only finite values from 1 up to WarehouseMaxCells that are more than 0.0001 away
    /// from a whole number. For example, 4.25 passes and 4.0 is rejected, because a whole-number
    /// reading carries no decimal information.
    /// </summary>
    private static bool IsPlausibleAggregateAverageDecimalValue(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return false;
        }
        return value >= 1.0 && value <= WarehouseMaxCells && Math.Abs(value - Math.Round(value)) > 0.0001;
    }

    /// <summary>
    /// Checks that offset+4 bytes from the pointer are readable, copies them, and decodes them in
    /// the machine's byte order. An unreadable pointer or a thrown exception both give 0.0f, so
    /// zero doubles as the failure value.
    /// </summary>
    private static float SafeReadSingleAt(IntPtr pointer, int offset)
    {
        try
        {
            if (!IsReadablePointer(pointer, offset + 4))
            {
                return 0.0f;
            }
            var buffer = new byte[4];
            Marshal.Copy(IntPtr.Add(pointer, offset), buffer, 0, buffer.Length);
            return BitConverter.ToSingle(buffer, 0);
        }
        catch
        {
            return 0.0f;
        }
    }

    /// <summary>
    /// The same as SafeReadSingleAt, but for 8 bytes decoded as a double; 0.0 signals failure as
    /// well as a real zero.
    /// </summary>
    private static double SafeReadDoubleAt(IntPtr pointer, int offset)
    {
        try
        {
            if (!IsReadablePointer(pointer, offset + 8))
            {
                return 0.0;
            }
            var buffer = new byte[8];
            Marshal.Copy(IntPtr.Add(pointer, offset), buffer, 0, buffer.Length);
            return BitConverter.ToDouble(buffer, 0);
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// Allows 1 through WarehouseMaxCells inclusive; zero and negative counts are rejected.
    /// </summary>
    private static bool IsPlausibleAggregateCellCount(int value)
    {
        return value > 0 && value <= WarehouseMaxCells;
    }

    private static bool IsPlausibleAggregateAverageCellCount(int value)
    {
        return value > 0 && value <= WarehouseMaxCells;
    }

    /// <summary>
    /// itemCid comes through NumericPayloadValue, so a missing or unconvertible value reads as 0
    /// and maps to "aggregate_unknown". Each quality-specific family spans five consecutive ids;
    /// ids in the gaps, such as 100109, also fall through to unknown.
    /// </summary>
    private static string AggregateBattleToolKind(Dictionary<string, object?> probe)
    {
        int itemCid = (int)NumericPayloadValue(probe, "itemCid");
        if (itemCid == 100103)
        {
            return "total_storage_cells";
        }

        if (itemCid >= 100104 && itemCid <= 100108)
        {
            return "quality_total_cells";
        }

        if (itemCid >= 100110 && itemCid <= 100114)
        {
            return "quality_average_cells";
        }

        if (itemCid == 100115)
        {
            return "all_quality_item_count";
        }

        if (itemCid >= 100116 && itemCid <= 100120)
        {
            return "quality_item_count";
        }

        if (itemCid == 100121)
        {
            return "all_quality_total_value";
        }

        if (itemCid >= 100122 && itemCid <= 100126)
        {
            return "quality_total_value";
        }

        return "aggregate_unknown";
    }

    private static void CopyContextField(Dictionary<string, object?> source, Dictionary<string, object?> target, string sourceKey, string targetKey)
    {
        // Copies only a present, non-null value, so an existing target entry is never overwritten
        // by a missing or null source field.
        if (source != null && source.TryGetValue(sourceKey, out object? value) && value != null)
        {
            target[targetKey] = value;
        }
    }

    /// <summary>
    /// A missing key, a null value or a failed Convert.ToInt64 all return 0, so callers cannot tell
    /// an absent field from a zero.
    /// </summary>
    private static long NumericPayloadValue(Dictionary<string, object?>? source, string key)
    {
        if (source == null || !source.TryGetValue(key, out object? value) || value == null)
        {
            return 0;
        }
        try
        {
            return Convert.ToInt64(value);
        }
        catch
        {
            return 0;
        }
    }

    private static bool HasMapFieldDisagreement(long gameMapId, long gameMatchMapId)
    {
        // Zero or negative ids count as unset, so a disagreement is reported only when both ids
        // are positive and differ. For example, (7, 7) gives false and (7, 9) gives true.
        return gameMapId > 0 && gameMatchMapId > 0 && gameMapId != gameMatchMapId;
    }

    /// <summary>
    /// Looks up a learned field offset in the plugin instance's table. A missing instance, class or
    /// field, or an offset outside 0..4095, all yield the caller's fallback.
    /// </summary>
    private static int GetPayloadOffset(string className, string fieldName, int fallback)
    {
        Plugin? plugin = _instance;
        if (plugin == null)
        {
            return fallback;
        }
        // The offset table is read under Sync, the same lock the method-table scans below use.
        lock (Sync)
        {
            if (plugin._payloadFieldOffsets.TryGetValue(className, out Dictionary<string, int>? offsets) &&
                offsets.TryGetValue(fieldName, out int offset) &&
                offset >= 0 &&
                offset < 4096)
            {
                return offset;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Walks the owner's pointer-sized slots from 0x10 up to maxOffset minus one pointer. Each
    /// plausible pointer whose class name contains the needle (case-insensitive) is recorded with
    /// its offset, address and class name. For example, on 64-bit with maxOffset 0x40, the slots
    /// read are 0x10, 0x18, 0x20, 0x28, 0x30 and 0x38.
    /// </summary>
    private static List<Dictionary<string, object?>> FindObjectFieldPointerCandidates(IntPtr owner, string classNameNeedle, int maxOffset)
    {
        var candidates = new List<Dictionary<string, object?>>();
        // Readability is checked once up front for the smaller of maxOffset and
        // AggregateBattleToolOwnerScanBytes; individual slot reads are still wrapped below.
        if (!IsPlausiblePointer(owner) || maxOffset <= 0 || !IsReadablePointer(owner, Math.Min(maxOffset, AggregateBattleToolOwnerScanBytes)))
        {
            return candidates;
        }

        HashSet<IntPtr> seen = new();
        for (int offset = 0x10; offset <= maxOffset - IntPtr.Size; offset += IntPtr.Size)
        {
            IntPtr value;
            try
            {
                value = ReadIntPtrAt(owner, offset);
            }
            catch
            {
                continue;
            }
            // seen.Add keeps an object referenced from several fields only at the first offset
            // where it appears.
            if (!IsPlausiblePointer(value) || !seen.Add(value))
            {
                continue;
            }

            string? className = TryReadObjectClassName(value);
            if (string.IsNullOrEmpty(className) || className.IndexOf(classNameNeedle, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            candidates.Add(new Dictionary<string, object?>
            {
                ["offset"] = offset,
                ["value"] = PtrString(value),
                ["className"] = className
            });
        }
        return candidates;
    }

    /// <summary>
    /// Collects bidding-grid item records reachable from an owner: either a field that points
    /// directly at a BattleGridItemData object, or a List field whose elements are such objects.
    /// One seen set covers both routes, so an item referenced both directly and from a list is
    /// reported only once, under the first route found.
    /// </summary>
    private static List<Dictionary<string, object?>> FindBattleGridItemCandidates(IntPtr owner, int maxOffset)
    {
        var candidates = new List<Dictionary<string, object?>>();
        if (!IsPlausiblePointer(owner) || maxOffset <= 0 || !IsReadablePointer(owner, Math.Min(maxOffset, AggregateBattleToolOwnerScanBytes)))
        {
            return candidates;
        }

        HashSet<IntPtr> seen = new();
        for (int offset = 0x10; offset <= maxOffset - IntPtr.Size; offset += IntPtr.Size)
        {
            IntPtr value;
            try
            {
                value = ReadIntPtrAt(owner, offset);
            }
            catch
            {
                continue;
            }
            if (!IsPlausiblePointer(value))
            {
                continue;
            }
            // An unreadable class name becomes the empty string, which matches neither test below,
            // so the slot is skipped.
            string className = TryReadObjectClassName(value) ?? "";
            if (className.IndexOf("BattleGridItemData", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                AddBattleGridItemCandidate(candidates, seen, offset, value, "direct_field");
                continue;
            }
            // A field counts as a list when its class name contains either the full generic List
            // name or the "List`1" form.
            if (className.IndexOf("System.Collections.Generic.List", StringComparison.OrdinalIgnoreCase) < 0 &&
                className.IndexOf("List`1", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            // listIndex counts every element, matching or not, so the "list_field[n]" label gives
            // the element's real position in the list.
            int listIndex = 0;
            foreach (IntPtr item in ReadObjectListPointers(value, 64))
            {
                string itemClass = TryReadObjectClassName(item) ?? "";
                if (itemClass.IndexOf("BattleGridItemData", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    listIndex++;
                    continue;
                }
                AddBattleGridItemCandidate(candidates, seen, offset, item, $"list_field[{listIndex}]");
                listIndex++;
            }
        }
        return candidates;
    }

    /// <summary>
    /// Marks the address as seen before reading it, so a rejected record is never read again during
    /// the same scan. The probe is then tagged with the owner field offset, the route label and the
    /// class name, and it is added to the list only if its accepted flag is a true bool.
    /// </summary>
    private static void AddBattleGridItemCandidate(
        List<Dictionary<string, object?>> candidates,
        HashSet<IntPtr> seen,
        int ownerFieldOffset,
        IntPtr item,
        string source)
    {
        if (!IsPlausiblePointer(item) || !seen.Add(item))
        {
            return;
        }
        Dictionary<string, object?>? itemProbe = TryReadBattleGridItemProbe(item);
        if (itemProbe == null)
        {
            return;
        }
        itemProbe["ownerFieldOffset"] = ownerFieldOffset;
        itemProbe["source"] = source;
        itemProbe["objectClass"] = TryReadObjectClassName(item) ?? "";
        if (itemProbe.TryGetValue("accepted", out object? accepted) && accepted is bool acceptedBool && acceptedBool)
        {
            candidates.Add(itemProbe);
        }
    }

    /// <summary>
    /// Reads the class pointer from the object's first slot and returns the address, the class
    /// pointer and the qualified class name. The name is empty rather than null when it cannot be
    /// resolved.
    /// </summary>
    private static Dictionary<string, object?>? TryReadObjectProbe(IntPtr obj)
    {
        if (!IsPlausiblePointer(obj) || !IsReadablePointer(obj, IntPtr.Size))
        {
            return null;
        }
        try
        {
            IntPtr klass = ReadIntPtrAt(obj, 0);
            return new Dictionary<string, object?>
            {
                ["address"] = PtrString(obj),
                ["classPtr"] = PtrString(klass),
                ["className"] = TryReadClassQualifiedNameFromClassPointer(klass) ?? ""
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the class pointer at offset 0 and resolves its qualified name; any unreadable step
    /// gives null.
    /// </summary>
    private static string? TryReadObjectClassName(IntPtr obj)
    {
        if (!IsPlausiblePointer(obj) || !IsReadablePointer(obj, IntPtr.Size))
        {
            return null;
        }
        try
        {
            return TryReadClassQualifiedNameFromClassPointer(ReadIntPtrAt(obj, 0));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the class name from the C string pointed to at klass+16 and the namespace from
    /// klass+24, each capped at 128 bytes. The result joins them as "Namespace.Name", or is just
    /// the name when the namespace is empty. An empty name returns null.
    /// </summary>
    private static string? TryReadClassQualifiedNameFromClassPointer(IntPtr klass)
    {
        if (!IsPlausiblePointer(klass) || !IsReadablePointer(klass, 32))
        {
            return null;
        }
        try
        {
            string name = TryReadCString(ReadIntPtrAt(klass, 16), 128) ?? "";
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string ns = TryReadCString(ReadIntPtrAt(klass, 24), 128) ?? "";
            return string.IsNullOrEmpty(ns) ? name : ns + "." + name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts a "0x"-prefixed hex string or a plain decimal string, with surrounding whitespace
    /// trimmed; for example, "0x1A2B" gives 6699. Blank or unparseable text returns IntPtr.Zero.
    /// </summary>
    private static IntPtr ParsePtrString(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return IntPtr.Zero;
        }
        try
        {
            string text = value.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return new IntPtr(Convert.ToInt64(text[2..], 16));
            }
            return new IntPtr(Convert.ToInt64(text));
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Returns the native pointer behind an Il2CppInterop wrapper. Null, a non-wrapper value, or an
    /// exception from Pointer all give IntPtr.Zero.
    /// </summary>
    private static IntPtr TryGetIl2CppObjectPointer(object? value)
    {
        if (value is not Il2CppObjectBase typed)
        {
            return IntPtr.Zero;
        }
        try
        {
            return typed.Pointer;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Lists the other methods among the three keys in unsafeKeys that resolved to the same native
    /// code address as the target. The target's own key is skipped. The output is left in
    /// dictionary enumeration order.
    /// </summary>
    private static List<string> FindSharedUnsafeMethodPointerTargets(ResolvedRuntimeMethod? target)
    {
        var targets = new List<string>();
        var unsafeKeys = new HashSet<string>
        {
            "battle_main_on_battle_item_sync",
            "warehouse_add_item",
            "deal_skill_data"
        };
        Plugin? plugin = _instance;
        // A target with a zero method pointer returns an empty list, so unresolved methods are
        // never reported as sharing an address with each other.
        if (plugin == null || target == null || target.MethodPointer == IntPtr.Zero)
        {
            return targets;
        }
        lock (Sync)
        {
            foreach (KeyValuePair<string, ResolvedRuntimeMethod?> entry in plugin._resolvedRuntimeMethods)
            {
                if (string.Equals(entry.Key, target.Key, StringComparison.Ordinal))
                {
                    continue;
                }
                if (!unsafeKeys.Contains(entry.Key))
                {
                    continue;
                }
                if (entry.Value != null && entry.Value.MethodPointer == target.MethodPointer)
                {
                    targets.Add(entry.Key);
                }
            }
        }
        return targets;
    }

    /// <summary>
    /// Like FindSharedUnsafeMethodPointerTargets, but checks every resolved method, not just the
    /// three listed keys.
    /// </summary>
    private static List<string> FindSharedMethodPointerTargets(ResolvedRuntimeMethod? target)
    {
        var targets = new List<string>();
        Plugin? plugin = _instance;
        if (plugin == null || target == null || target.MethodPointer == IntPtr.Zero)
        {
            return targets;
        }
        lock (Sync)
        {
            foreach (KeyValuePair<string, ResolvedRuntimeMethod?> entry in plugin._resolvedRuntimeMethods)
            {
                if (string.Equals(entry.Key, target.Key, StringComparison.Ordinal))
                {
                    continue;
                }
                if (entry.Value != null && entry.Value.MethodPointer == target.MethodPointer)
                {
                    targets.Add(entry.Key);
                }
            }
        }
        // Ordinal sorting makes the output order independent of dictionary order and of culture.
        targets.Sort(StringComparer.Ordinal);
        return targets;
    }

    /// <summary>
    /// Reads a candidate BattleGridItemData record at fixed offsets from 0x00 to 0x48 (the 0x50
    /// check covers them) and scores how well each field fits. Null is returned only for an
    /// implausible pointer. An unreadable record or a read error gives a rejected probe that
    /// carries a reason.
    /// </summary>
    private static Dictionary<string, object?>? TryReadBattleGridItemProbe(IntPtr item)
    {
        if (!IsPlausiblePointer(item))
        {
            return null;
        }
        if (!IsReadablePointer(item, 0x50))
        {
            return new Dictionary<string, object?>
            {
                ["accepted"] = false,
                ["rejectReason"] = "arg0_not_readable",
                ["address"] = PtrString(item)
            };
        }

        try
        {
            IntPtr classPtr = ReadIntPtrAt(item, 0x00);
            IntPtr monitorPtr = ReadIntPtrAt(item, 0x08);
            long uuid = ReadInt64At(item, 0x10);
            int itemId = ReadInt32At(item, 0x18);
            IntPtr sizePtr = ReadIntPtrAt(item, 0x20);
            int rank = ReadInt32At(item, 0x28);
            int pos = ReadInt32At(item, 0x2C);
            int rotateRaw = ReadInt32At(item, 0x30);
            int sizeCount = ReadInt32At(item, 0x34);
            int price = ReadInt32At(item, 0x38);
            // Reads the same 0x38 slot as 64 bits so that both widths of the price appear in the
            // probe.
            long price64 = ReadInt64At(item, 0x38);
            IntPtr itemTypePtr = ReadIntPtrAt(item, 0x40);
            int lunkuo68 = ReadByteAt(item, 0x44);
            int lunkuo72 = ReadByteAt(item, 0x48);
            List<int> sizes = ReadI32List(sizePtr, 0x08);
            List<int> itemTypes = ReadI32List(itemTypePtr, 0x10);
            bool rotate = rotateRaw != 0;
            List<int> cells = BuildCells(pos, sizes, rotate);

            // The maximum score is 22. For example, a record with itemId 100500, two sizes, rank
            // 3, pos 10, rotate 0, price 500, built cells and no item types scores 21.
            int score = 0;
            var evidence = new List<object?>();
            if (IsPlausiblePointer(classPtr))
            {
                score += 3;
                evidence.Add("class_ptr");
            }
            // A null monitor slot counts as evidence just as a plausible pointer does.
            if (monitorPtr == IntPtr.Zero || IsPlausiblePointer(monitorPtr))
            {
                score += 1;
                evidence.Add("monitor_ptr");
            }
            if (uuid >= 0)
            {
                score += 1;
                evidence.Add("uuid");
            }
            if (itemId > 0 && itemId <= 2000000)
            {
                // Ids of 100000 or more earn 4 points; smaller positive ids up to the cap earn 2.
                score += itemId >= 100000 ? 4 : 2;
                evidence.Add("itemId_range");
            }
            if (IsPlausiblePointer(sizePtr) && sizes.Count > 0)
            {
                score += 2;
                evidence.Add("size_list");
            }
            if (rank is >= 0 and <= 6)
            {
                score += 2;
                evidence.Add("rank_quality");
            }
            if (pos is >= 0 and < WarehouseMaxCells)
            {
                score += 2;
                evidence.Add("pos_grid");
            }
            if (rotateRaw is >= 0 and <= 7)
            {
                score += 1;
                evidence.Add("rotate");
            }
            if (sizeCount is >= 0 and <= 64)
            {
                score += 1;
                evidence.Add("size_count");
            }
            if (price is >= 0 and <= 1000000000)
            {
                score += 1;
                evidence.Add("price32");
            }
            if (itemTypes.Count > 0)
            {
                score += 1;
                evidence.Add("item_type_list");
            }
            // Earns the point when either byte is 0 or 1.
            if (lunkuo68 <= 1 || lunkuo72 <= 1)
            {
                score += 1;
                evidence.Add("lunkuo_bool");
            }
            if (cells.Count > 0)
            {
                score += 2;
                evidence.Add("cells");
            }

            // Besides the score threshold, hard rules must all hold. rotateRaw must be 0 or 1,
            // even though 0–7 earns the scoring point. At least two sizes and at least one built
            // cell are required. A record scoring 22 with one size is still rejected.
            bool accepted = score >= 17 &&
                            itemId > 0 &&
                            rank is >= 0 and <= 6 &&
                            pos is >= 0 and < WarehouseMaxCells &&
                            rotateRaw is >= 0 and <= 1 &&
                            price >= 0 &&
                            sizes.Count >= 2 &&
                            cells.Count > 0;

            return new Dictionary<string, object?>
            {
                ["accepted"] = accepted,
                ["score"] = score,
                ["evidence"] = evidence,
                ["address"] = PtrString(item),
                ["classPtr"] = PtrString(classPtr),
                ["monitorPtr"] = PtrString(monitorPtr),
                ["uuid"] = uuid,
                ["itemId"] = itemId,
                ["sizePtr"] = PtrString(sizePtr),
                ["size"] = sizes.Cast<object?>().ToList(),
                ["rank"] = rank,
                ["pos"] = pos,
                ["rotateRaw"] = rotateRaw,
                ["rotate"] = rotate,
                ["sizeCount"] = sizeCount,
                ["price"] = price,
                ["price64"] = price64,
                ["itemTypePtr"] = PtrString(itemTypePtr),
                ["itemType"] = itemTypes.Cast<object?>().ToList(),
                ["lunkuo68"] = lunkuo68,
                ["lunkuo72"] = lunkuo72,
                ["cells"] = cells.Cast<object?>().ToList(),
                ["offsets"] = new Dictionary<string, object?>
                {
                    ["uuid"] = 0x10,
                    ["itemId"] = 0x18,
                    ["size"] = 0x20,
                    ["rank"] = 0x28,
                    ["pos"] = 0x2C,
                    ["rotate"] = 0x30,
                    ["sizeCount"] = 0x34,
                    ["price"] = 0x38,
                    ["itemType"] = 0x40,
                    ["lunkuo68"] = 0x44,
                    ["lunkuo72"] = 0x48
                }
            };
        }
        catch (Exception ex)
        {
            // The reject reason is "read_error:" followed by the exception type name.
            return new Dictionary<string, object?>
            {
                ["accepted"] = false,
                ["rejectReason"] = "read_error:" + ex.GetType().Name,
                ["address"] = PtrString(item)
            };
        }
    }

    /// <summary>
    /// Reads the match context from a Battle_Handler object, using learned offsets where available
    /// and built-in fallbacks otherwise. It requires 0xE8 readable bytes, scores the fields it
    /// reads, and accepts at a score of 5 or more. An implausible pointer gives null; an unreadable
    /// one gives a rejected probe.
    /// </summary>
    private static Dictionary<string, object?>? TryReadBattleHandlerContextProbe(IntPtr handler)
    {
        if (!IsPlausiblePointer(handler))
        {
            return null;
        }
        if (!IsReadablePointer(handler, 0xE8))
        {
            return new Dictionary<string, object?>
            {
                ["accepted"] = false,
                ["rejectReason"] = "battle_handler_not_readable",
                ["address"] = PtrString(handler)
            };
        }

        try
        {
            int uuidOffset = GetPayloadOffset("Battle_Handler", "uuid", 0x28);
            int gameMatchMapIdOffset = GetPayloadOffset("Battle_Handler", "gameMatchMapId", 0x30);
            int gameMapIdOffset = GetPayloadOffset("Battle_Handler", "gameMapId", 0x34);
            int isInBattleOffset = GetPayloadOffset("Battle_Handler", "isInBattle", 0x54);
            int roomUidOffset = GetPayloadOffset("Battle_Handler", "roomUid", 0x58);
            int sendAuctionNameOffset = GetPayloadOffset("Battle_Handler", "SendAuctionName", 0x68);
            int roundNumOffset = GetPayloadOffset("Battle_Handler", "roundNum", 0x7C);
            int beforeRoundNumOffset = GetPayloadOffset("Battle_Handler", "before_roundNum", 0x80);
            int curGameUidOffset = GetPayloadOffset("Battle_Handler", "CurGameUid", 0x90);
            int curRoundOffset = GetPayloadOffset("Battle_Handler", "curRound", 0xC8);
            int prevAuctionOffset = GetPayloadOffset("Battle_Handler", "prevAuction", 0xCC);
            int battleGridItemDatasOffset = GetPayloadOffset("Battle_Handler", "battleGridItemDatas", 0xE0);

            long uuid = ReadInt64FieldSafe(handler, uuidOffset);
            int gameMatchMapId = ReadInt32FieldSafe(handler, gameMatchMapIdOffset);
            int gameMapId = ReadInt32FieldSafe(handler, gameMapIdOffset);
            bool? isInBattle = ReadBoolFieldSafe(handler, isInBattleOffset);
            string? roomUid = TryReadManagedStringField(handler, roomUidOffset);
            string? sendAuctionName = TryReadManagedStringField(handler, sendAuctionNameOffset);
            int roundNum = ReadInt32FieldSafe(handler, roundNumOffset);
            int beforeRoundNum = ReadInt32FieldSafe(handler, beforeRoundNumOffset);
            string? curGameUid = TryReadManagedStringField(handler, curGameUidOffset);
            int curRound = ReadInt32FieldSafe(handler, curRoundOffset);
            int prevAuction = ReadInt32FieldSafe(handler, prevAuctionOffset);
            IntPtr battleGridItemDatas = ReadIntPtrFieldSafe(handler, battleGridItemDatasOffset);

            // mapId comes only from gameMapId; gameMatchMapId is never substituted. With gameMapId
            // 0 and gameMatchMapId 5, mapId is 0 and no disagreement is flagged.
            int nativeMapId = gameMapId > 0 ? gameMapId : 0;
            bool mapFieldDisagreement = HasMapFieldDisagreement(gameMapId, gameMatchMapId);
            int mapId = nativeMapId;
            int score = 0;
            var evidence = new List<object?>();
            // The comparison is exact and ordinal against the qualified name. A class that sits in
            // a namespace resolves to "Ns.Battle_Handler", fails this test, and does not earn the
            // 4 points.
            if (string.Equals(TryReadObjectClassName(handler), "Battle_Handler", StringComparison.Ordinal))
            {
                score += 4;
                evidence.Add("battle_handler_class");
            }
            if (mapId is > 0 and < 2000000)
            {
                score += 3;
                evidence.Add("gameMapId");
            }
            // A disagreement is recorded as evidence only and does not change the score.
            if (mapFieldDisagreement)
            {
                evidence.Add("mapFieldDisagreement");
            }
            if (roundNum is >= 0 and <= 999)
            {
                score += 1;
                evidence.Add("roundNum");
            }
            if (curRound is >= 0 and <= 999)
            {
                score += 1;
                evidence.Add("curRound");
            }
            if (isInBattle != null)
            {
                score += 1;
                evidence.Add("isInBattle");
            }
            if (!string.IsNullOrEmpty(roomUid))
            {
                score += 2;
                evidence.Add("roomUid");
            }
            if (!string.IsNullOrEmpty(curGameUid))
            {
                score += 2;
                evidence.Add("curGameUid");
            }

            // A threshold of 5 can be met by the class name and a valid map id alone (4 + 3), or
            // without the class name by the map id, both round fields and isInBattle (3 + 1 + 1 +
            // 1).
            return new Dictionary<string, object?>
            {
                ["accepted"] = score >= 5,
                ["score"] = score,
                ["evidence"] = evidence,
                ["address"] = PtrString(handler),
                ["objectClass"] = TryReadObjectClassName(handler) ?? "",
                ["uuid"] = uuid,
                ["gameMatchMapId"] = gameMatchMapId,
                ["gameMapId"] = gameMapId,
                ["mapId"] = mapId,
                ["nativeChosenMapId"] = nativeMapId,
                ["nativeGameMapId"] = gameMapId,
                ["nativeGameMatchMapId"] = gameMatchMapId,
                ["mapFieldDisagreement"] = mapFieldDisagreement,
                ["isInBattle"] = isInBattle,
                ["roomUid"] = roomUid ?? "",
                ["sendAuctionName"] = sendAuctionName ?? "",
                ["roundNum"] = roundNum,
                ["beforeRoundNum"] = beforeRoundNum,
                ["curGameUid"] = curGameUid ?? "",
                ["curRound"] = curRound,
                ["prevAuction"] = prevAuction,
                ["battleGridItemDatas"] = PtrString(battleGridItemDatas),
                ["offsets"] = new Dictionary<string, object?>
                {
                    ["uuid"] = uuidOffset,
                    ["gameMatchMapId"] = gameMatchMapIdOffset,
                    ["gameMapId"] = gameMapIdOffset,
                    ["isInBattle"] = isInBattleOffset,
                    ["roomUid"] = roomUidOffset,
                    ["SendAuctionName"] = sendAuctionNameOffset,
                    ["roundNum"] = roundNumOffset,
                    ["before_roundNum"] = beforeRoundNumOffset,
                    ["CurGameUid"] = curGameUidOffset,
                    ["curRound"] = curRoundOffset,
                    ["prevAuction"] = prevAuctionOffset,
                    ["battleGridItemDatas"] = battleGridItemDatasOffset
                }
            };
        }
        catch (Exception ex)
        {
            // As with item probes, a read exception becomes a rejected probe whose reason names
            // the exception type.
            return new Dictionary<string, object?>
            {
                ["accepted"] = false,
                ["rejectReason"] = "read_error:" + ex.GetType().Name,
                ["address"] = PtrString(handler)
            };
        }
    }
}
