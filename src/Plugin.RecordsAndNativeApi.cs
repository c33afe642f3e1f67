/*
 * Holds the plain records that the other parts pass around (resolved runtime methods, handler
 * selections, aggregate values, runtime images, static field values) and the native entry points
 * the plug-in calls: the game's IL2CPP runtime API in GameAssembly, VirtualQuery in kernel32, and
 * the two native method shapes that the detours replace. An IL2CPP instance method takes its
 * object first and its MethodInfo last.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP;

namespace BidKingVisibleProbe;

public sealed partial class Plugin : BasePlugin
{
    /// <summary>
    /// Shape of a detoured native instance method with one pointer-size argument: the object, that
    /// argument, then the MethodInfo pointer, all passed as raw addresses.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void MethodEntryOneRefDelegate(nint instance, nint arg0, nint method);

    /// <summary>
    /// Same shape as above with no argument between the object and the MethodInfo pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void MethodEntryNoArgDelegate(nint instance, nint method);

    /// <summary>
    /// One hook target as the runtime snapshot found it. The field offsets stay -1 until the
    /// state machine's fields are learned.
    /// </summary>
    private sealed class ResolvedRuntimeMethod
    {
        public string Key = "";
        public string ClassName = "";
        public string MethodName = "";
        /// <summary>
        /// This is the MethodInfo address that the delegates above take as their last argument,
        /// while MethodPointer holds the code address it describes.
        /// </summary>
        public IntPtr MethodInfo;
        public IntPtr MethodPointer;
        /// <summary>
        /// The *FieldSafe readers return a default for any negative offset, so a field still at -1
        /// reads as zero or null and does not fault.
        /// </summary>
        public int SkillDataFieldOffset = -1;
        public int ThisFieldOffset = -1;
        public int RoomIdFieldOffset = -1;
        public int MapIdFieldOffset = -1;
    }

    private sealed class BattleHandlerSelection
    {
        public string Timing = "";
        public string Source = "";
        public IntPtr HandlerThis;
        public IntPtr DeclaredHandlerThis;
        public IntPtr ScannedHandlerThis;
        public List<Dictionary<string, object?>> FieldCandidates = new();

        /// <summary>
        /// Gives a placeholder whose Timing and Source both read "missing", with all three handler
        /// pointers at IntPtr.Zero and an empty candidate list, so it can be logged like a real
        /// selection.
        /// </summary>
        public static BattleHandlerSelection Missing()
        {
            return new BattleHandlerSelection
            {
                Timing = "missing",
                Source = "missing",
            };
        }
    }

    /// <summary>
    /// A default-constructed instance has a Value of 0 and null strings. The skill probe then keeps
    /// the raw total price and writes "missing" or "" for those strings.
    /// </summary>
    private sealed class AggregateBattleToolValueResult
    {
        public int Value;
        public int Offset;
        public int OwnerOffset;
        public string? Source;
        public string? ValueKind;
        public double DecimalValue;
        public string? DecimalSource;
        public List<Dictionary<string, object>> OwnerQualityRows = new();
        public List<Dictionary<string, object>> DecimalCandidates = new();
    }

    /// <summary>
    /// Carries the integer anchor so its methods can serve as the filter and tie-break of
    /// SelectAggregateAverageDecimalCandidate.
    /// </summary>
    private sealed class AnchorFilterState
    {
        public int IntegerAnchor;

        /// <summary>
        /// The "selectable" entry must hold a boxed bool true. A string "true" or a missing key
        /// fails before the anchor comparison runs.
        /// </summary>
        public bool IsSelectableAnchorMatch(Dictionary<string, object?> candidate)
        {
            return candidate.TryGetValue("selectable", out var selectable)
                && selectable is bool selectableBool
                && selectableBool
                && AggregateAverageDecimalMatchesAnchor(DecimalCandidateValue(candidate), IntegerAnchor);
        }

        /// <summary>
        /// For example, a candidate that DecimalCandidateValue turns into 12.4 is 0.4 from an
        /// anchor of 12.
        /// </summary>
        public double DistanceToAnchor(Dictionary<string, object?> candidate)
        {
            return Math.Abs(DecimalCandidateValue(candidate) - IntegerAnchor);
        }
    }

    private sealed class RuntimeImageInfo
    {
        public int Index;
        public IntPtr Image;
        public string Name = "";
        public int ClassCount;
        public bool ScriptsCandidate;
    }

    private sealed class RuntimeClassMatch
    {
        public IntPtr Class;
    }

    private readonly record struct StaticFieldRawValue(int Int32, uint UInt32, long Int64, IntPtr Pointer);

    private static class Il2CppNative
    {
        /// <summary>
        /// On Windows, DllImport appends ".dll", so this binds to the game's GameAssembly.dll.
        /// </summary>
        private const string Library = "GameAssembly";

        [DllImport(Library, EntryPoint = "il2cpp_domain_get")]
        public static extern IntPtr DomainGet();

        /// <summary>
        /// Registers the calling thread with the domain, which IL2CPP requires before a thread it
        /// did not create touches managed objects.
        /// </summary>
        [DllImport(Library, EntryPoint = "il2cpp_thread_attach")]
        public static extern IntPtr ThreadAttach(IntPtr domain);

        /// <summary>
        /// Returns a pointer to an array of assembly pointers and writes its element count to size.
        /// </summary>
        [DllImport(Library, EntryPoint = "il2cpp_domain_get_assemblies")]
        public static extern IntPtr DomainGetAssemblies(IntPtr domain, out nuint size);

        [DllImport(Library, EntryPoint = "il2cpp_assembly_get_image")]
        public static extern IntPtr AssemblyGetImage(IntPtr assembly);

        [DllImport(Library, EntryPoint = "il2cpp_image_get_name")]
        public static extern IntPtr ImageGetName(IntPtr image);

        [DllImport(Library, EntryPoint = "il2cpp_image_get_class_count")]
        public static extern nuint ImageGetClassCount(IntPtr image);

        [DllImport(Library, EntryPoint = "il2cpp_image_get_class")]
        public static extern IntPtr ImageGetClass(IntPtr image, nuint index);

        /// <summary>
        /// iter must start at IntPtr.Zero. Each call advances it and returns the next entry, and
        /// IntPtr.Zero marks the end.
        /// </summary>
        [DllImport(Library, EntryPoint = "il2cpp_class_get_fields")]
        public static extern IntPtr ClassGetFields(IntPtr klass, ref IntPtr iter);

        [DllImport(Library, EntryPoint = "il2cpp_class_get_methods")]
        public static extern IntPtr ClassGetMethods(IntPtr klass, ref IntPtr iter);

        /// <summary>
        /// The name is marshalled as a NUL-terminated ANSI string. A field that is not found comes
        /// back as IntPtr.Zero.
        /// </summary>
        [DllImport(Library, EntryPoint = "il2cpp_class_get_field_from_name")]
        public static extern IntPtr ClassGetFieldFromName(IntPtr klass, [MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport(Library, EntryPoint = "il2cpp_field_get_name")]
        public static extern IntPtr FieldGetName(IntPtr field);

        [DllImport(Library, EntryPoint = "il2cpp_field_get_flags")]
        public static extern uint FieldGetFlags(IntPtr field);

        /// <summary>
        /// For instance fields the offset counts from the object start, header included, which
        /// matches the 0x18-and-up defaults the skill probe uses.
        /// </summary>
        [DllImport(Library, EntryPoint = "il2cpp_field_get_offset")]
        public static extern nuint FieldGetOffset(IntPtr field);

        /// <summary>
        /// value must point to a buffer at least as large as the field's type, and the runtime
        /// copies the static value into it.
        /// </summary>
        [DllImport(Library, EntryPoint = "il2cpp_field_static_get_value")]
        public static extern void FieldStaticGetValue(IntPtr field, IntPtr value);

        [DllImport(Library, EntryPoint = "il2cpp_method_get_name")]
        public static extern IntPtr MethodGetName(IntPtr method);
    }

    private static class Kernel32
    {
        /// <summary>
        /// Returns the number of bytes written into buffer. IsReadablePointer treats zero as an
        /// unreadable address.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "VirtualQuery")]
        public static extern UIntPtr VirtualQuery(IntPtr address, out MemoryBasicInformation buffer, UIntPtr length);
    }

    /// <summary>
    /// The 64-bit MEMORY_BASIC_INFORMATION record that VirtualQuery fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public uint AllocationProtect;
        /// <summary>
        /// Sequential layout pads two bytes after PartitionId, so RegionSize lands at offset 24 and
        /// Marshal.SizeOf gives 48 on 64-bit.
        /// </summary>
        public ushort PartitionId;
        public UIntPtr RegionSize;
        /// <summary>
        /// IsReadablePointer accepts only MEM_COMMIT here, so reserved or free regions count as
        /// unreadable.
        /// </summary>
        public uint State;
        /// <summary>
        /// IsReadablePointer tests this for the PAGE_NOACCESS and PAGE_GUARD bits.
        /// </summary>
        public uint Protect;
        public uint Type;
    }
}
