/*
 * Reads skill-result objects of an IL2CPP game straight from process memory and turns them into
 * string-keyed dictionaries for logging. TryReadGameSkillDataProbe is the entry point: it reads
 * scalar fields at offsets from GetPayloadOffset, walks the hit-box list through
 * ReadObjectListPointers and TryReadBoxInfoProbe, reads the int lists through ReadI32List, then
 * scores the record and sets an accepted flag. AddAggregateSkillRawDiagnostics runs afterwards on
 * the same probe dictionary, recovering list addresses from its string fields and adding raw field
 * and list samples when enabled. Every raw read is preceded by IsPlausiblePointer and
 * IsReadablePointer, and most readers turn failures into null, zero or an empty list instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using HarmonyX = HarmonyLib.Harmony;
using MonoMod.RuntimeDetour;

namespace BidKingVisibleProbe
{
    public sealed partial class Plugin : BasePlugin
    {
        /// <summary>
        /// Builds one probe dictionary for a skill-result object, with an "accepted" verdict, a
        /// numeric score, the evidence tags that produced the score, every decoded field, and the
        /// offsets actually used. owner is only passed on to the aggregate-value resolution.
        /// </summary>
        private static Dictionary<string, object> TryReadGameSkillDataProbe(IntPtr skillData, IntPtr owner)
        {
            // An implausible address returns null, while an unreadable but plausible one returns a
            // rejected dictionary, so callers can tell "no object" apart from "object found but
            // not usable".
            if (!IsPlausiblePointer(skillData))
            {
                return null;
            }
            // The readable span required here is the first 0x70 bytes of the object, which covers
            // the default offsets of the list pointers.
            if (!IsReadablePointer(skillData, 0x70))
            {
                return new Dictionary<string, object>
                {
                    { "accepted", false },
                    { "rejectReason", "skill_data_not_readable" },
                    { "address", PtrString(skillData) },
                };
            }

            try
            {
                // Each offset comes from GetPayloadOffset, given the type name, the field name and
                // a default. The resolved numbers are echoed under "offsets", so a log shows which
                // layout was applied. Field names such as "hitItemQuilityList_" are passed exactly
                // as spelled.
                int skillCidOffset = GetPayloadOffset("Protodata.GameSkillData", "skillCid_", 0x18);
                int heroCidOffset = GetPayloadOffset("Protodata.GameSkillData", "heroCid_", 0x1C);
                int mapCidOffset = GetPayloadOffset("Protodata.GameSkillData", "mapCid_", 0x20);
                int itemCidOffset = GetPayloadOffset("Protodata.GameSkillData", "itemCid_", 0x24);
                int castRoundOffset = GetPayloadOffset("Protodata.GameSkillData", "castRound_", 0x30);
                int hitBoxListOffset = GetPayloadOffset("Protodata.GameSkillData", "hitBoxList_", 0x38);
                int hitItemTotalPriceOffset = GetPayloadOffset("Protodata.GameSkillData", "hitItemTotalPrice_", AggregateBattleToolValueOffset);
                int hitItemTypeListOffset = GetPayloadOffset("Protodata.GameSkillData", "hitItemTypeList_", 0x60);
                int hitItemQualityListOffset = GetPayloadOffset("Protodata.GameSkillData", "hitItemQuilityList_", 0x68);

                int skillCid = ReadInt32At(skillData, skillCidOffset);
                int heroCid = ReadInt32At(skillData, heroCidOffset);
                int mapCid = ReadInt32At(skillData, mapCidOffset);
                int itemCid = ReadInt32At(skillData, itemCidOffset);
                int castRound = ReadInt32At(skillData, castRoundOffset);
                int hitItemTotalPrice = ReadInt32At(skillData, hitItemTotalPriceOffset);
                // The aggregate value is resolved only for item ids that
                // IsAggregateBattleToolCandidateItemCid accepts. Other skills get a
                // default-constructed result, whose Value is not positive, so the raw total price
                // is kept.
                AggregateBattleToolValueResult aggregateValueResult = IsAggregateBattleToolCandidateItemCid(itemCid)
                    ? ResolveAggregateBattleToolValue(itemCid, skillData, owner, hitItemTotalPrice, hitItemTotalPriceOffset)
                    : new AggregateBattleToolValueResult();
                // Stays null for non-candidate items, and the "aggregateCandidateOffsets" key is
                // then left out of the output.
                Dictionary<string, object> aggregateCandidateOffsets = IsAggregateBattleToolCandidateItemCid(itemCid)
                    ? AggregateBattleToolCandidateOffsets(skillData, hitItemTotalPrice, hitItemTotalPriceOffset, aggregateValueResult)
                    : null;
                int aggregateValue = aggregateValueResult.Value;
                int aggregateValueOffset = aggregateValueResult.Offset;
                // Only a positive aggregate replaces the raw total. For example, a raw 0 with an
                // aggregate of 1500 reports 1500, and a raw 800 with an aggregate of 0 reports
                // 800. The raw field offset is still listed under offsets.hitItemTotalPrice, and
                // the aggregate offset is listed separately.
                if (aggregateValue > 0)
                {
                    hitItemTotalPrice = aggregateValue;
                }

                IntPtr hitBoxList = ReadIntPtrAt(skillData, hitBoxListOffset);
                IntPtr hitItemTypeList = ReadIntPtrAt(skillData, hitItemTypeListOffset);
                IntPtr hitItemQualityList = ReadIntPtrAt(skillData, hitItemQualityListOffset);
                // The caps are 96 boxes and 32 ints. A list whose declared size exceeds its cap
                // yields an empty result rather than a truncated one, which then counts as zero
                // hits in the score.
                List<Dictionary<string, object>> boxes = ReadBoxInfoList(hitBoxList, 96);
                List<int> hitItemTypes = ReadI32List(hitItemTypeList, 32);
                List<int> hitItemQualities = ReadI32List(hitItemQualityList, 32);
                // A category-reveal skill is allowed to hit no boxes. This flag is what lets such
                // a record be accepted with an empty box list.
                bool categoryReveal = IsCategoryRevealBattleToolItemCid(itemCid);

                // The largest possible score is 16: 2 for skillCid, 1 each for heroCid, mapCid,
                // itemCid and castRound, 2 for the box-list pointer, and 8 for a non-empty box
                // list. Each awarded point adds a matching evidence tag.
                int score = 0;
                List<object> evidence = new List<object>();
                if (skillCid > 0 && skillCid < 2000000) { score += 2; evidence.Add("skillCid_range"); }
                if (heroCid >= 0 && heroCid < 2000000) { score++; evidence.Add("heroCid_range"); }
                if (mapCid >= 0 && mapCid < 2000000) { score++; evidence.Add("mapCid_range"); }
                if (itemCid >= 0 && itemCid < 2000000) { score++; evidence.Add("itemCid_range"); }
                if (castRound >= 0 && castRound <= 999) { score++; evidence.Add("castRound_range"); }
                if (IsPlausiblePointer(hitBoxList)) { score += 2; evidence.Add("hitBoxList_ptr"); }
                // A non-empty box list can only come from a plausible hitBoxList pointer, so
                // reaching this branch guarantees a score of at least 10.
                if (boxes.Count > 0) { score += 8; evidence.Add("boxes_non_empty"); }
                else if (categoryReveal)
                {
                    // This tag is added only when the box list is empty, so a log shows that the
                    // zero-hit path was taken.
                    evidence.Add("category_reveal_zero_hit");
                }
                if (categoryReveal) { evidence.Add("category_reveal_itemCid"); }

                // With boxes present, 12 points are required. For example, 8 for boxes plus 2 for
                // the pointer plus 2 for skillCid gives exactly 12. Without boxes, the record must
                // be a category reveal with itemCid above 0 and at least 5 points. For example,
                // skillCid 2, heroCid 1, mapCid 1 and itemCid 1 give 5, which passes even if the
                // box-list pointer is null.
                bool accepted = boxes.Count > 0
                    ? score >= 12
                    : (categoryReveal && score >= 5 && itemCid > 0);
                // "boxes" holds only the boxes that passed TryReadBoxInfoProbe, and "boxCount"
                // counts those, not the raw list size. Missing aggregate strings are written as
                // "missing" or an empty string, so every key is always present.
                Dictionary<string, object> skillDataProbe = new Dictionary<string, object>
                {
                    { "accepted", accepted },
                    { "score", score },
                    { "evidence", evidence },
                    { "address", PtrString(skillData) },
                    { "skillCid", skillCid },
                    { "heroCid", heroCid },
                    { "mapCid", mapCid },
                    { "itemCid", itemCid },
                    { "castRound", castRound },
                    { "hitItemTotalPrice", hitItemTotalPrice },
                    { "aggregateValue", aggregateValue },
                    { "aggregateValueOffset", aggregateValueOffset },
                    { "aggregateValueSource", aggregateValueResult.Source ?? "missing" },
                    { "aggregateDecimalValue", aggregateValueResult.DecimalValue },
                    { "aggregateValueKind", aggregateValueResult.ValueKind ?? "" },
                    { "aggregateDecimalSource", aggregateValueResult.DecimalSource ?? "" },
                    { "aggregateDecimalCandidates", aggregateValueResult.DecimalCandidates.Cast<object>().ToList() },
                    { "aggregateOwnerOffset", aggregateValueResult.OwnerOffset },
                    { "ownerQualityRows", aggregateValueResult.OwnerQualityRows.Cast<object>().ToList() },
                    { "hitBoxList", PtrString(hitBoxList) },
                    { "hitItemTypeList", PtrString(hitItemTypeList) },
                    { "hitItemQualityList", PtrString(hitItemQualityList) },
                    { "hitItemTypes", hitItemTypes.Cast<object>().ToList() },
                    { "hitItemQualities", hitItemQualities.Cast<object>().ToList() },
                    { "boxCount", boxes.Count },
                    { "boxes", boxes.Cast<object>().ToList() },
                    { "objectClass", TryReadObjectClassName(skillData) ?? "" },
                    { "offsets", new Dictionary<string, object>
                        {
                            { "skillCid", skillCidOffset },
                            { "heroCid", heroCidOffset },
                            { "mapCid", mapCidOffset },
                            { "itemCid", itemCidOffset },
                            { "castRound", castRoundOffset },
                            { "hitBoxList", hitBoxListOffset },
                            { "hitItemTotalPrice", hitItemTotalPriceOffset },
                            { "aggregateValue", aggregateValueOffset },
                            { "hitItemTypeList", hitItemTypeListOffset },
                            { "hitItemQualityList", hitItemQualityListOffset }
                        }
                    }
                };
                // Added after construction so that the key is absent, rather than null, for
                // non-candidate items.
                if (aggregateCandidateOffsets != null) { skillDataProbe["aggregateCandidateOffsets"] = aggregateCandidateOffsets; }
                return skillDataProbe;
            }
            catch (Exception ex)
            {
                // Any exception during the reads collapses into a rejected record named after the
                // exception type, so the caller never sees an exception from this method.
                return new Dictionary<string, object>
                {
                    { "accepted", false },
                    { "rejectReason", "read_error:" + ex.GetType().Name },
                    { "address", PtrString(skillData) }
                };
            }
        }

        /// <summary>
        /// Adds raw memory samples of the skill object and its owner to an existing payload, for
        /// offline study of the layout. It does nothing unless the probe is an aggregate-tool skill
        /// and diagnostics are switched on.
        /// </summary>
        private static void AddAggregateSkillRawDiagnostics(Dictionary<string, object> payload, IntPtr owner, string ownerLabel, IntPtr skillData, Dictionary<string, object> skillProbe)
        {
            // The probe-type gate runs before the settings gate, so non-aggregate skills never
            // consult IsAggregateRawDiagnosticsEnabled.
            if (!IsAggregateBattleToolSkillProbe(skillProbe))
            {
                return;
            }

            if (!IsAggregateRawDiagnosticsEnabled())
            {
                return;
            }

            try
            {
                // The version key is written before the sample dictionary is built. If building
                // throws, the payload keeps this key plus "aggregateRawDiagnosticsError", but has
                // no "aggregateRawDiagnostics".
                payload["aggregateRawDiagnosticsVersion"] = 1;
                // The skill object is scanned over 0xE0 bytes and the owner over 512 bytes, with
                // per-kind count caps. The list addresses are parsed back from the probe's own
                // "hitBoxList", "hitItemTypeList" and "hitItemQualityList" strings, so this relies
                // on PtrString and ParsePtrString round-tripping. The box list here samples up to
                // 24 entries, while the decoder reads up to 96.
                payload["aggregateRawDiagnostics"] = new Dictionary<string, object>
                {
                    { "ownerLabel", ownerLabel ?? "" },
                    { "owner", PtrString(owner) },
                    { "ownerObject", TryReadObjectProbe(owner) },
                    { "skillData", PtrString(skillData) },
                    { "skillDataObject", TryReadObjectProbe(skillData) },
                    { "skillDataSmallInt32Fields", ReadSmallInt32FieldSamples(skillData, 0xE0).Cast<object>().ToList() },
                    { "ownerSmallInt32Fields", ReadSmallInt32FieldSamples(owner, AggregateBattleToolOwnerScanBytes).Cast<object>().ToList() },
                    { "skillDataPointerFields", ReadPointerFieldSamples(skillData, 0xE0, 48).Cast<object>().ToList() },
                    { "ownerPointerFields", ReadPointerFieldSamples(owner, AggregateBattleToolOwnerScanBytes, 80).Cast<object>().ToList() },
                    { "skillDataStringFields", ReadManagedStringFieldSamples(skillData, 0xE0, 24).Cast<object>().ToList() },
                    { "ownerStringFields", ReadManagedStringFieldSamples(owner, AggregateBattleToolOwnerScanBytes, 32).Cast<object>().ToList() },
                    { "lists", new Dictionary<string, object>
                        {
                            { "hitBoxList", ReadListHeaderDiagnostics(ProbePointer(skillProbe, "hitBoxList"), "object", 24) },
                            { "hitItemTypeList", ReadListHeaderDiagnostics(ProbePointer(skillProbe, "hitItemTypeList"), "int32", 32) },
                            { "hitItemQualityList", ReadListHeaderDiagnostics(ProbePointer(skillProbe, "hitItemQualityList"), "int32", 32) }
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                payload["aggregateRawDiagnosticsError"] = ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Recovers an address that a probe dictionary stored as a string. A null probe or a
        /// missing key gives IntPtr.Zero, which every downstream reader treats as "not readable".
        /// </summary>
        private static IntPtr ProbePointer(Dictionary<string, object> probe, string key)
        {
            if (probe == null)
            {
                return IntPtr.Zero;
            }
            if (!probe.TryGetValue(key, out object value))
            {
                return IntPtr.Zero;
            }
            return ParsePtrString(Convert.ToString(value));
        }

        /// <summary>
        /// Scans a block in 4-byte steps and keeps only values that look like small ids or counts,
        /// recording each as both a signed and an unsigned value.
        /// </summary>
        private static List<Dictionary<string, object>> ReadSmallInt32FieldSamples(IntPtr pointer, int bytes)
        {
            List<Dictionary<string, object>> output = new List<Dictionary<string, object>>();
            // The entry check covers at most the first 16 bytes. Each later offset is checked on
            // its own inside the loop.
            if (!IsPlausiblePointer(pointer) || bytes <= 0 || !IsReadablePointer(pointer, Math.Min(bytes, 16)))
            {
                return output;
            }
            for (int offset = 0; offset + 4 <= bytes; offset += 4)
            {
                try
                {
                    // The scan stops at the first unreadable offset instead of skipping it, so the
                    // output never extends past a region boundary.
                    if (!IsReadablePointer(pointer, offset + 4))
                    {
                        break;
                    }
                    int value = ReadInt32At(pointer, offset);
                    // The values kept are -1 and 1 through 2000000. For example, stored bits
                    // 0xFFFFFFFF give int32 -1 and uint32 4294967295 and are kept, while -2, 0 and
                    // 2000001 are dropped.
                    if (value == 0 || value < -1 || value > 2000000)
                    {
                        continue;
                    }
                    output.Add(new Dictionary<string, object>
                    {
                        { "offset", offset },
                        { "int32", value },
                        { "uint32", unchecked((uint)value) }
                    });
                }
                catch
                {
                    break;
                }
            }
            return output;
        }

        /// <summary>
        /// Scans a block in pointer-size steps and keeps fields whose targets have a readable
        /// object class name. It stops once maxCount entries have been kept, not after maxCount
        /// fields have been scanned.
        /// </summary>
        private static List<Dictionary<string, object>> ReadPointerFieldSamples(IntPtr pointer, int bytes, int maxCount)
        {
            List<Dictionary<string, object>> output = new List<Dictionary<string, object>>();
            if (!IsPlausiblePointer(pointer) || bytes <= 0 || maxCount <= 0 || !IsReadablePointer(pointer, Math.Min(bytes, 16)))
            {
                return output;
            }
            HashSet<IntPtr> seen = new HashSet<IntPtr>();
            for (int offset = 0; offset + IntPtr.Size <= bytes && output.Count < maxCount; offset += IntPtr.Size)
            {
                try
                {
                    if (!IsReadablePointer(pointer, offset + IntPtr.Size))
                    {
                        break;
                    }
                    IntPtr value = ReadIntPtrAt(pointer, offset);
                    // Duplicates are removed by target address, so a second field pointing to an
                    // object already reported is skipped.
                    if (!IsPlausiblePointer(value) || !seen.Add(value))
                    {
                        continue;
                    }
                    // Fields whose target yields no class name are dropped. This filters out raw
                    // numbers that happen to fall in the plausible address range.
                    string className = TryReadObjectClassName(value) ?? "";
                    if (String.IsNullOrEmpty(className))
                    {
                        continue;
                    }
                    output.Add(new Dictionary<string, object>
                    {
                        { "offset", offset },
                        { "value", PtrString(value) },
                        { "className", className },
                        { "stringValue", TryReadIl2CppString(value) ?? "" }
                    });
                }
                catch
                {
                    break;
                }
            }
            return output;
        }

        /// <summary>
        /// Scans pointer-size fields and keeps those whose targets decode as IL2CPP strings, up to
        /// maxCount entries.
        /// </summary>
        private static List<Dictionary<string, object>> ReadManagedStringFieldSamples(IntPtr pointer, int bytes, int maxCount)
        {
            List<Dictionary<string, object>> output = new List<Dictionary<string, object>>();
            if (!IsPlausiblePointer(pointer) || bytes <= 0 || maxCount <= 0 || !IsReadablePointer(pointer, Math.Min(bytes, 16)))
            {
                return output;
            }
            // Deduplication is by text, compared ordinally, so two fields pointing at different
            // strings with identical text report only the lower offset.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            for (int offset = 0; offset + IntPtr.Size <= bytes && output.Count < maxCount; offset += IntPtr.Size)
            {
                try
                {
                    if (!IsReadablePointer(pointer, offset + IntPtr.Size))
                    {
                        break;
                    }
                    IntPtr value = ReadIntPtrAt(pointer, offset);
                    string text = TryReadIl2CppString(value);
                    if (String.IsNullOrEmpty(text) || !seen.Add(text))
                    {
                        continue;
                    }
                    output.Add(new Dictionary<string, object>
                    {
                        { "offset", offset },
                        { "pointer", PtrString(value) },
                        { "value", text }
                    });
                }
                catch
                {
                    break;
                }
            }
            return output;
        }

        /// <summary>
        /// Describes a list object without decoding its elements. The result always contains
        /// "address", "elementKind" and "readable", and later keys appear only as far as the reads
        /// succeed.
        /// </summary>
        private static Dictionary<string, object> ReadListHeaderDiagnostics(IntPtr list, string elementKind, int maxCount)
        {
            Dictionary<string, object> output = new Dictionary<string, object>
            {
                { "address", PtrString(list) },
                { "elementKind", elementKind ?? "" },
                { "readable", false }
            };
            if (!IsPlausiblePointer(list) || !IsReadablePointer(list, 0x20))
            {
                return output;
            }

            try
            {
                // The list header is read as: items array pointer at 0x10, element count at 0x18,
                // version at 0x1C. The backing array's length is read at its own 0x18 offset.
                IntPtr items = ReadIntPtrAt(list, 0x10);
                int size = ReadInt32At(list, 0x18);
                int version = ReadInt32At(list, 0x1C);
                output["readable"] = true;
                output["objectClass"] = TryReadObjectClassName(list) ?? "";
                output["items"] = PtrString(items);
                // "size" is the list's own count, and "arrayLength" is the backing array's length,
                // which can be larger.
                output["size"] = size;
                output["version"] = version;
                if (!IsPlausiblePointer(items) || !IsReadablePointer(items, 0x20))
                {
                    output["itemsReadable"] = false;
                    return output;
                }
                int itemsLength = ReadInt32At(items, 0x18);
                output["itemsReadable"] = true;
                output["itemsObjectClass"] = TryReadObjectClassName(items) ?? "";
                output["arrayLength"] = itemsLength;
                // Arrays with a length of zero, a negative length or a length over 512 are
                // reported without element samples.
                if (itemsLength <= 0 || itemsLength > 512)
                {
                    return output;
                }
                // Sampling is bounded by the array length, not the list size, so slots past the
                // list's count are included as well. For example, a size of 3 in a 16-slot array
                // with maxCount 32 samples 16 entries.
                int sampleCount = Math.Min(itemsLength, Math.Max(0, maxCount));
                // Only the exact kind "int32" reads 4-byte elements starting at 0x20. Any other
                // kind reads pointer-size elements and resolves each one's class name.
                if (String.Equals(elementKind, "int32", StringComparison.Ordinal))
                {
                    List<object> raw = new List<object>();
                    // All sampled elements are checked as one span. If the span is unreadable, an
                    // empty list is written instead of partial data.
                    if (IsReadablePointer(IntPtr.Add(items, 0x20), sampleCount * 4))
                    {
                        for (int index = 0; index < sampleCount; index++)
                        {
                            raw.Add(new Dictionary<string, object>
                            {
                                { "index", index },
                                { "int32", ReadInt32At(items, 0x20 + index * 4) }
                            });
                        }
                    }
                    output["rawInt32Items"] = raw;
                }
                else
                {
                    List<object> raw = new List<object>();
                    if (IsReadablePointer(IntPtr.Add(items, 0x20), sampleCount * IntPtr.Size))
                    {
                        for (int index = 0; index < sampleCount; index++)
                        {
                            IntPtr value = ReadIntPtrAt(items, 0x20 + index * IntPtr.Size);
                            raw.Add(new Dictionary<string, object>
                            {
                                { "index", index },
                                { "pointer", PtrString(value) },
                                { "className", TryReadObjectClassName(value) ?? "" }
                            });
                        }
                    }
                    output["rawPointerItems"] = raw;
                }
            }
            catch (Exception ex)
            {
                output["error"] = ex.GetType().Name + ": " + ex.Message;
            }
            return output;
        }

        /// <summary>
        /// Decodes every object in a box list and returns only the records marked accepted. Null
        /// probes and rejected probes are dropped, so the result can be shorter than the list.
        /// </summary>
        private static List<Dictionary<string, object>> ReadBoxInfoList(IntPtr list, int maxCount)
        {
            List<Dictionary<string, object>> boxes = new List<Dictionary<string, object>>();
            foreach (IntPtr box in ReadObjectListPointers(list, maxCount))
            {
                Dictionary<string, object> probe = TryReadBoxInfoProbe(box);
                if (probe == null)
                {
                    continue;
                }
                if (probe.TryGetValue("accepted", out object accepted) && accepted is true)
                {
                    boxes.Add(probe);
                }
            }
            return boxes;
        }

        /// <summary>
        /// Returns the distinct, plausible element pointers of a list of object references, or an
        /// empty list if any header check fails.
        /// </summary>
        private static List<IntPtr> ReadObjectListPointers(IntPtr list, int maxCount)
        {
            List<IntPtr> pointers = new List<IntPtr>();
            if (!IsPlausiblePointer(list) || maxCount <= 0 || !IsReadablePointer(list, 0x20))
            {
                return pointers;
            }

            IntPtr items = ReadIntPtrAt(list, 0x10);
            int size = ReadInt32At(list, 0x18);
            // A declared size above maxCount gives an empty result rather than the first maxCount
            // entries. For example, 97 boxes with a cap of 96 return nothing.
            if (!IsPlausiblePointer(items) || size <= 0 || size > maxCount || !IsReadablePointer(items, 0x20))
            {
                return pointers;
            }

            int itemsLength = ReadInt32At(items, 0x18);
            // The count used is the smallest of the list size, the array length and the cap, so a
            // size larger than the backing array never indexes past it.
            int n = Math.Min(Math.Min(size, itemsLength), maxCount);
            // The whole element span is checked once before the loop, so individual reads inside
            // the loop are not rechecked.
            if (n <= 0 || !IsReadablePointer(IntPtr.Add(items, 0x20), n * IntPtr.Size))
            {
                return pointers;
            }

            HashSet<IntPtr> seen = new HashSet<IntPtr>();
            for (int i = 0; i < n; i++)
            {
                IntPtr item = ReadIntPtrAt(items, 0x20 + i * IntPtr.Size);
                // Null and implausible slots, as well as repeated pointers, are skipped. For this
                // reason the output may hold fewer than n entries.
                if (!IsPlausiblePointer(item) || !seen.Add(item))
                {
                    continue;
                }
                pointers.Add(item);
            }
            return pointers;
        }

        /// <summary>
        /// Decodes one box record and judges it by value ranges. A dictionary is returned even when
        /// the box fails those ranges, and only null means the object itself was unreadable.
        /// </summary>
        private static Dictionary<string, object> TryReadBoxInfoProbe(IntPtr box)
        {
            // The readability check covers 0x48 bytes, which spans the default offsets up to
            // itemBoxIndex_ at 0x40 plus its 4 bytes.
            if (!IsPlausiblePointer(box) || !IsReadablePointer(box, 0x48))
            {
                return null;
            }

            int boxIdOffset = GetPayloadOffset("Protodata.BoxInfoData", "boxId_", 0x18);
            int itemUidOffset = GetPayloadOffset("Protodata.BoxInfoData", "itemUid_", 0x20);
            int itemCidOffset = GetPayloadOffset("Protodata.BoxInfoData", "itemCid_", 0x28);
            int itemSlotTypeOffset = GetPayloadOffset("Protodata.BoxInfoData", "itemSlotType_", 0x2C);
            int itemTypeOffset = GetPayloadOffset("Protodata.BoxInfoData", "itemType_", 0x30);
            int itemQuilityOffset = GetPayloadOffset("Protodata.BoxInfoData", "itemQuility_", 0x38);
            int itemPriceOffset = GetPayloadOffset("Protodata.BoxInfoData", "itemPrice_", 0x3C);
            int itemBoxIndexOffset = GetPayloadOffset("Protodata.BoxInfoData", "itemBoxIndex_", 0x40);

            int boxId = ReadInt32At(box, boxIdOffset);
            // itemUid is the only 64-bit field, and its default offset sits on an 8-byte step.
            long itemUid = ReadInt64At(box, itemUidOffset);
            int itemCid = ReadInt32At(box, itemCidOffset);
            int itemSlotType = ReadInt32At(box, itemSlotTypeOffset);
            // itemType is a pointer to an int list rather than a scalar, and it is expanded with a
            // cap of 16.
            IntPtr itemType = ReadIntPtrAt(box, itemTypeOffset);
            int itemQuility = ReadInt32At(box, itemQuilityOffset);
            int itemPrice = ReadInt32At(box, itemPriceOffset);
            int itemBoxIndex = ReadInt32At(box, itemBoxIndexOffset);
            List<int> itemTypes = ReadI32List(itemType, 16);
            // Every range is inclusive. Box id and box index may equal WarehouseMaxCells, quality
            // must lie between 0 and 6, and price between 0 and 1000000000. A single value outside
            // its range rejects the whole box.
            bool accepted = boxId >= 0 && boxId <= WarehouseMaxCells &&
                            itemCid >= 0 && itemCid < 2000000 &&
                            itemSlotType >= 0 && itemSlotType <= 10000 &&
                            itemQuility >= 0 && itemQuility <= 6 &&
                            itemPrice >= 0 && itemPrice <= 1000000000 &&
                            itemBoxIndex >= 0 && itemBoxIndex <= WarehouseMaxCells;

            return new Dictionary<string, object>
            {
                { "accepted", accepted },
                { "address", PtrString(box) },
                { "boxId", boxId },
                { "itemUid", itemUid },
                { "itemCid", itemCid },
                { "itemSlotType", itemSlotType },
                { "itemTypePtr", PtrString(itemType) },
                { "itemType", itemTypes.Cast<object>().ToList() },
                { "itemQuility", itemQuility },
                { "itemPrice", itemPrice },
                { "itemBoxIndex", itemBoxIndex },
                { "objectClass", TryReadObjectClassName(box) ?? "" },
                { "offsets", new Dictionary<string, object>
                    {
                        { "boxId", boxIdOffset },
                        { "itemUid", itemUidOffset },
                        { "itemCid", itemCidOffset },
                        { "itemSlotType", itemSlotTypeOffset },
                        { "itemType", itemTypeOffset },
                        { "itemQuility", itemQuilityOffset },
                        { "itemPrice", itemPriceOffset },
                        { "itemBoxIndex", itemBoxIndexOffset }
                    }
                }
            };
        }

        /// <summary>
        /// Reads the same list layout as ReadObjectListPointers, but with 4-byte int elements. It
        /// returns an empty list on any failed check and applies the same rule that a size above
        /// maxCount yields nothing.
        /// </summary>
        private static List<int> ReadI32List(IntPtr list, int maxCount)
        {
            List<int> values = new List<int>();
            if (!IsPlausiblePointer(list) || maxCount <= 0 || !IsReadablePointer(list, 0x20))
            {
                return values;
            }

            IntPtr items = ReadIntPtrAt(list, 0x10);
            int size = ReadInt32At(list, 0x18);
            if (!IsPlausiblePointer(items) || size <= 0 || size > maxCount || !IsReadablePointer(items, 0x20))
            {
                return values;
            }

            int itemsLength = ReadInt32At(items, 0x18);
            int n = Math.Min(Math.Min(size, itemsLength), maxCount);
            if (n <= 0 || !IsReadablePointer(IntPtr.Add(items, 0x20), n * 4))
            {
                return values;
            }
            for (int i = 0; i < n; i++)
            {
                values.Add(ReadInt32At(items, 0x20 + i * 4));
            }
            return values;
        }

        /// <summary>
        /// Turns a top-left cell index and a width/height pair into the cell indices of a row-major
        /// grid that is WarehouseWidth cells wide. The result is all or nothing: if any cell falls
        /// outside the grid or past the end of the top-left cell's row, an empty list is returned.
        /// </summary>
        private static List<int> BuildCells(int pos, List<int> size, bool rotate)
        {
            List<int> cells = new List<int>();
            if (pos < 0 || pos >= WarehouseMaxCells)
            {
                return cells;
            }

            // Missing dimensions default to 1, and present ones are clamped to the range 1 to 16.
            // Rotation swaps width and height.
            int width = size.Count > 0 ? Math.Clamp(size[0], 1, 16) : 1;
            int height = size.Count > 1 ? Math.Clamp(size[1], 1, 16) : 1;
            int footprintWidth = rotate ? height : width;
            int footprintHeight = rotate ? width : height;
            for (int dy = 0; dy < footprintHeight; dy++)
            {
                for (int dx = 0; dx < footprintWidth; dx++)
                {
                    // For example, with pos 5, size [2,3] and rotate true, the footprint becomes 3
                    // wide and 2 high, giving cells 5, 6, 7 and then 5+W, 6+W, 7+W, where W is
                    // WarehouseWidth.
                    int cell = pos + dy * WarehouseWidth + dx;
                    if (cell < 0 || cell >= WarehouseMaxCells || pos % WarehouseWidth + dx >= WarehouseWidth)
                    {
                        return new List<int>();
                    }
                    cells.Add(cell);
                }
            }
            return cells;
        }

        /// <summary>
        /// Accepts only addresses strictly between 0x100000000 and 0x800000000000. Null, small
        /// integers and anything below that lower bound are rejected, even if they are mapped.
        /// </summary>
        private static bool IsPlausiblePointer(IntPtr pointer)
        {
            long value = pointer.ToInt64();
            return value > 0x100000000L && value < 0x800000000000L;
        }

        /// <summary>
        /// Uses VirtualQuery to confirm that the page at pointer is committed and not marked
        /// no-access or guard, and that the whole span of bytes lies inside that one region. A span
        /// that crosses into the next region is refused even if that region is readable.
        /// </summary>
        private static bool IsReadablePointer(IntPtr pointer, int bytes)
        {
            if (!IsPlausiblePointer(pointer) || bytes <= 0)
            {
                return false;
            }
            UIntPtr returned = Kernel32.VirtualQuery(pointer, out MemoryBasicInformation info, (UIntPtr)Marshal.SizeOf<MemoryBasicInformation>());
            if (returned == UIntPtr.Zero)
            {
                return false;
            }
            const uint MEM_COMMIT = 0x1000;
            const uint PAGE_NOACCESS = 0x01;
            const uint PAGE_GUARD = 0x100;
            if (info.State != MEM_COMMIT)
            {
                return false;
            }
            if ((info.Protect & PAGE_NOACCESS) != 0 || (info.Protect & PAGE_GUARD) != 0)
            {
                return false;
            }
            long start = pointer.ToInt64();
            long regionBase = info.BaseAddress.ToInt64();
            // The region size is converted with checked arithmetic, so an impossible size throws
            // instead of wrapping.
            long regionSize = checked((long)info.RegionSize.ToUInt64());
            return start >= regionBase && start + bytes <= regionBase + regionSize;
        }

        /// <summary>
        /// Reads six pointer-size slots at fixed 8-byte steps (code, invoker, name, class, return
        /// type, parameters) from what is treated as an IL2CPP method record. It returns null
        /// unless at least the name or the class name decodes.
        /// </summary>
        private static Dictionary<string, object> TryReadMethodInfoProbe(IntPtr method)
        {
            if (!IsPlausiblePointer(method) || !IsReadablePointer(method, 48))
            {
                return null;
            }
            try
            {
                IntPtr methodPointer = ReadIntPtrAt(method, 0);
                IntPtr invoker = ReadIntPtrAt(method, 8);
                IntPtr namePtr = ReadIntPtrAt(method, 16);
                IntPtr classPtr = ReadIntPtrAt(method, 24);
                IntPtr returnType = ReadIntPtrAt(method, 32);
                IntPtr parameters = ReadIntPtrAt(method, 40);
                string name = TryReadCString(namePtr, 96);
                string className = TryReadClassNameFromClassPointer(classPtr);
                if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(className))
                {
                    return null;
                }
                return new Dictionary<string, object>
                {
                    { "address", PtrString(method) },
                    { "methodPointer", PtrString(methodPointer) },
                    { "invoker", PtrString(invoker) },
                    { "namePtr", PtrString(namePtr) },
                    { "name", name ?? "" },
                    { "classPtr", PtrString(classPtr) },
                    { "className", className ?? "" },
                    { "returnType", PtrString(returnType) },
                    { "parameters", PtrString(parameters) }
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Follows the class-name pointer at offset 16 of a class record and reads it as a C string
        /// of at most 96 bytes. Any failure gives null.
        /// </summary>
        private static string TryReadClassNameFromClassPointer(IntPtr klass)
        {
            if (!IsPlausiblePointer(klass) || !IsReadablePointer(klass, 32))
            {
                return null;
            }
            try
            {
                IntPtr namePtr = ReadIntPtrAt(klass, 16);
                return TryReadCString(namePtr, 96);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a NUL-terminated string made only of printable ASCII (32 to 126). Any other
        /// nonzero byte rejects the whole string with null.
        /// </summary>
        private static string TryReadCString(IntPtr pointer, int maxBytes)
        {
            if (!IsPlausiblePointer(pointer) || maxBytes <= 0 || !IsReadablePointer(pointer, 1))
            {
                return null;
            }
            try
            {
                List<byte> bytes = new List<byte>();
                // Readability is checked for each byte, so reading stops cleanly at a region end.
                // A string that reaches maxBytes without a NUL is returned cut off at maxBytes.
                for (int i = 0; i < maxBytes; i++)
                {
                    if (!IsReadablePointer(IntPtr.Add(pointer, i), 1))
                    {
                        break;
                    }
                    byte b = Marshal.ReadByte(pointer, i);
                    if (b == 0)
                    {
                        break;
                    }
                    if (b < 32 || b > 126)
                    {
                        return null;
                    }
                    bytes.Add(b);
                }
                return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The field readers below share one contract: a negative offset, a zero pointer, an
        /// unreadable span or an exception all give a default value. A zero from these readers is
        /// therefore ambiguous, and only the bool variant separates failure, returned as null, from
        /// false.
        /// </summary>
        private static IntPtr ReadIntPtrFieldSafe(IntPtr pointer, int offset)
        {
            if (offset < 0 || pointer == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            try
            {
                // The zero check above is only a shortcut, because IsReadablePointer also rejects
                // implausible addresses. The span checked is offset plus the field size, measured
                // from the object start.
                if (!IsReadablePointer(pointer, offset + IntPtr.Size))
                {
                    return IntPtr.Zero;
                }
                return ReadIntPtrAt(pointer, offset);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        private static int ReadInt32FieldSafe(IntPtr pointer, int offset)
        {
            if (offset < 0 || pointer == IntPtr.Zero)
            {
                return 0;
            }
            try
            {
                return IsReadablePointer(pointer, offset + 4) ? ReadInt32At(pointer, offset) : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static bool? ReadBoolFieldSafe(IntPtr pointer, int offset)
        {
            if (offset < 0 || pointer == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                if (!IsReadablePointer(pointer, offset + 1))
                {
                    return null;
                }
                // Any nonzero byte reads as true.
                return ReadByteAt(pointer, offset) != 0;
            }
            catch
            {
                return null;
            }
        }

        private static long ReadInt64FieldSafe(IntPtr pointer, int offset)
        {
            if (offset < 0 || pointer == IntPtr.Zero)
            {
                return 0L;
            }
            try
            {
                return IsReadablePointer(pointer, offset + 8) ? ReadInt64At(pointer, offset) : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Combines the two steps: a failed field read gives IntPtr.Zero, which TryReadIl2CppString
        /// rejects as null.
        /// </summary>
        private static string TryReadManagedStringField(IntPtr pointer, int offset)
        {
            return TryReadIl2CppString(ReadIntPtrFieldSafe(pointer, offset));
        }

        /// <summary>
        /// Reads an IL2CPP string with its length at offset 16 and UTF-16 characters from offset
        /// 20. Lengths from 1 to 512 are accepted. For example, a length of 5 needs 30 readable
        /// bytes and copies 10.
        /// </summary>
        private static string TryReadIl2CppString(IntPtr pointer)
        {
            if (!IsPlausiblePointer(pointer) || !IsReadablePointer(pointer, 20))
            {
                return null;
            }
            try
            {
                int len = ReadInt32At(pointer, 16);
                if (len <= 0 || len > 512 || !IsReadablePointer(pointer, 20 + len * 2))
                {
                    return null;
                }
                byte[] bytes = new byte[len * 2];
                Marshal.Copy(IntPtr.Add(pointer, 20), bytes, 0, bytes.Length);
                string text = Encoding.Unicode.GetString(bytes);
                // Strings made only of whitespace are returned as null, just like unreadable ones.
                return String.IsNullOrWhiteSpace(text) ? null : text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Performs no checks of its own. Callers are expected to have verified the span with
        /// IsReadablePointer first.
        /// </summary>
        private static IntPtr ReadIntPtrAt(IntPtr pointer, int offset)
        {
            return Marshal.ReadIntPtr(pointer, offset);
        }

        private static int ReadInt32At(IntPtr pointer, int offset)
        {
            return Marshal.ReadInt32(pointer, offset);
        }

        private static long ReadInt64At(IntPtr pointer, int offset)
        {
            return Marshal.ReadInt64(pointer, offset);
        }

        private static byte ReadByteAt(IntPtr pointer, int offset)
        {
            return Marshal.ReadByte(pointer, offset);
        }

        /// <summary>
        /// Formats an address as "0x" and lowercase hex, the form ParsePtrString reads back.
        /// </summary>
        private static string PtrString(IntPtr pointer)
        {
            return "0x" + pointer.ToInt64().ToString("x");
        }
    }
}
