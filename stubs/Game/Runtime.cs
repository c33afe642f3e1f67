/*
 * Stand-in for the game's IL2CPP metadata and object model, seen from the managed side: it fills
 * the native registry of libGameAssembly.so (images, classes, fields, methods with their native
 * code) and builds IL2CPP-shaped objects (System.String, List`1, arrays, game objects) in the
 * arena, so the plug-in finds them through the il2cpp_* calls and raw memory reads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace StandIn
{
    /// <summary>The stand-in's own setup calls in libGameAssembly.so.</summary>
    internal static class Native
    {
        private const string Lib = "GameAssembly";

        [DllImport(Lib)] public static extern IntPtr ga_alloc(nuint size);
        [DllImport(Lib)] public static extern IntPtr ga_new_object(IntPtr klass);
        [DllImport(Lib)] public static extern IntPtr ga_register_image([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Lib)] public static extern IntPtr ga_register_class(IntPtr image, [MarshalAs(UnmanagedType.LPUTF8Str)] string ns,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string name, uint instanceSize);
        [DllImport(Lib)] public static extern IntPtr ga_register_field(IntPtr klass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
            int offset, int isStatic, uint size);
        [DllImport(Lib)] public static extern IntPtr ga_register_method(IntPtr klass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
            IntPtr code, int paramCount);
        [DllImport(Lib)] public static extern IntPtr ga_static_field_address(IntPtr field);
    }

    /// <summary>
    /// The registered runtime. The type initializer registers everything once; any access to a
    /// member (or <see cref="EnsureRegistered"/>) triggers it.
    /// </summary>
    public static unsafe class GameRuntime
    {
        public static readonly IntPtr MscorlibImage, GameImage, ProtodataImage;
        public static readonly IntPtr ObjectClass, StringClass, ListClass, Int32ArrayClass, ObjectArrayClass;
        public static readonly IntPtr BattleMainClass, WareHouseDataClass, BattleHandlerClass, ConstantConfigClass,
            BattleGridItemDataClass, DealSkillDataAsyncStateClass, EnterRoundStateClass, GameSkillDataClass, BoxInfoDataClass;

        /// <summary>Static fields: Battle_Main.Instance, ConstantConfig.temporary_user_Mapid / _Heroid.</summary>
        public static readonly IntPtr BattleMainInstanceField, MapIdField, HeroIdField;

        /// <summary>MethodInfo records (their +0 holds the native code pointer).</summary>
        public static readonly IntPtr OnBattleItemSyncMethod, AddItemMethod, DealSkillDataMethod, DealSkillDataAsyncMethod,
            OnEnterBattleMethod, S2COnRoundStartMethod, EnterRoundMethod, DealSkillDataAsyncMoveNextMethod, EnterRoundMoveNextMethod;

        public const string DealSkillDataAsyncStateName = "<DealSkillDataAsync>d__41";
        public const string EnterRoundStateName = "<EnterRound>d__27";

        static GameRuntime()
        {
            MscorlibImage = Native.ga_register_image("mscorlib.dll");
            GameImage = Native.ga_register_image("Assembly-CSharp.dll");
            ProtodataImage = Native.ga_register_image("Protodata.dll");

            ObjectClass = Native.ga_register_class(MscorlibImage, "System", "Object", 0x10);
            StringClass = Native.ga_register_class(MscorlibImage, "System", "String", 0x18);
            Field(StringClass, "_stringLength", 0x10, 4);
            Field(StringClass, "_firstChar", 0x14, 2);
            ListClass = Native.ga_register_class(MscorlibImage, "System.Collections.Generic", "List`1", 0x20);
            Field(ListClass, "_items", 0x10, 8);
            Field(ListClass, "_size", 0x18, 4);
            Field(ListClass, "_version", 0x1C, 4);
            Int32ArrayClass = Native.ga_register_class(MscorlibImage, "System", "Int32[]", 0x20);
            ObjectArrayClass = Native.ga_register_class(MscorlibImage, "System", "Object[]", 0x20);

            BattleMainClass = Class(GameImage, "", "Battle_Main", 0x20);
            BattleMainInstanceField = StaticField(BattleMainClass, "Instance", 0x0, 8);
            Field(BattleMainClass, "handler", 0x10, 8);
            Field(BattleMainClass, "wareHouse", 0x18, 8);
            OnBattleItemSyncMethod = Method(BattleMainClass, "OnBattleItemSync", (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, void>)&Bodies.OnBattleItemSync, 1);

            WareHouseDataClass = Class(GameImage, "", "WareHouseData", 0x18);
            Field(WareHouseDataClass, "items", 0x10, 8);
            AddItemMethod = Method(WareHouseDataClass, "AddItem", (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, void>)&Bodies.AddItem, 1);

            BattleHandlerClass = Class(GameImage, "", "Battle_Handler", 0xE8);
            Field(BattleHandlerClass, "uuid", 0x28, 8);
            Field(BattleHandlerClass, "gameMatchMapId", 0x30, 4);
            Field(BattleHandlerClass, "gameMapId", 0x34, 4);
            Field(BattleHandlerClass, "isInBattle", 0x54, 1);
            Field(BattleHandlerClass, "roomUid", 0x58, 8);
            Field(BattleHandlerClass, "SendAuctionName", 0x68, 8);
            Field(BattleHandlerClass, "roundNum", 0x7C, 4);
            Field(BattleHandlerClass, "before_roundNum", 0x80, 4);
            Field(BattleHandlerClass, "CurGameUid", 0x90, 8);
            Field(BattleHandlerClass, "curRound", 0xC8, 4);
            Field(BattleHandlerClass, "prevAuction", 0xCC, 4);
            Field(BattleHandlerClass, "battleGridItemDatas", 0xE0, 8);
            var handlerMessage = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, void>)&Bodies.HandlerMessage;
            DealSkillDataMethod = Method(BattleHandlerClass, "DealSkillData", (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, void>)&Bodies.DealSkillData, 1);
            DealSkillDataAsyncMethod = Method(BattleHandlerClass, "DealSkillDataAsync", (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, void>)&Bodies.DealSkillDataAsync, 1);
            OnEnterBattleMethod = Method(BattleHandlerClass, "OnEnterBattle", handlerMessage, 1);
            S2COnRoundStartMethod = Method(BattleHandlerClass, "S2C_OnRoundStart", handlerMessage, 1);
            EnterRoundMethod = Method(BattleHandlerClass, "EnterRound", (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, int, int, IntPtr, void>)&Bodies.EnterRound, 2);

            DealSkillDataAsyncStateClass = Class(GameImage, "", DealSkillDataAsyncStateName, 0x28);
            Field(DealSkillDataAsyncStateClass, "<>1__state", 0x10, 4);
            Field(DealSkillDataAsyncStateClass, "<>4__this", 0x18, 8);
            Field(DealSkillDataAsyncStateClass, "skillData", 0x20, 8);
            DealSkillDataAsyncMoveNextMethod = Method(DealSkillDataAsyncStateClass, "MoveNext", (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, void>)&Bodies.DealSkillDataAsyncMoveNext, 0);

            EnterRoundStateClass = Class(GameImage, "", EnterRoundStateName, 0x28);
            Field(EnterRoundStateClass, "<>1__state", 0x10, 4);
            Field(EnterRoundStateClass, "<>4__this", 0x18, 8);
            Field(EnterRoundStateClass, "roomId", 0x20, 4);
            Field(EnterRoundStateClass, "mapId", 0x24, 4);
            EnterRoundMoveNextMethod = Method(EnterRoundStateClass, "MoveNext", (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, void>)&Bodies.EnterRoundMoveNext, 0);

            ConstantConfigClass = Class(GameImage, "", "ConstantConfig", 0x10);
            MapIdField = StaticField(ConstantConfigClass, "temporary_user_Mapid", 0x0, 4);
            HeroIdField = StaticField(ConstantConfigClass, "temporary_user_Heroid", 0x4, 4);

            BattleGridItemDataClass = Class(GameImage, "", "BattleGridItemData", 0x50);
            Field(BattleGridItemDataClass, "uuid", 0x10, 8);
            Field(BattleGridItemDataClass, "itemId", 0x18, 4);
            Field(BattleGridItemDataClass, "size", 0x20, 8);
            Field(BattleGridItemDataClass, "rank", 0x28, 4);
            Field(BattleGridItemDataClass, "pos", 0x2C, 4);
            Field(BattleGridItemDataClass, "rotate", 0x30, 4);
            Field(BattleGridItemDataClass, "sizeCount", 0x34, 4);
            Field(BattleGridItemDataClass, "price", 0x38, 4);
            Field(BattleGridItemDataClass, "itemType", 0x40, 8);
            Field(BattleGridItemDataClass, "lunkuo", 0x48, 8);

            GameSkillDataClass = Class(ProtodataImage, "Protodata", "GameSkillData", 0xE0);
            Field(GameSkillDataClass, "skillCid_", 0x18, 4);
            Field(GameSkillDataClass, "heroCid_", 0x1C, 4);
            Field(GameSkillDataClass, "mapCid_", 0x20, 4);
            Field(GameSkillDataClass, "itemCid_", 0x24, 4);
            Field(GameSkillDataClass, "castRound_", 0x30, 4);
            Field(GameSkillDataClass, "hitBoxList_", 0x38, 8);
            Field(GameSkillDataClass, "hitItemTotalPrice_", 0x58, 4);
            Field(GameSkillDataClass, "hitItemTypeList_", 0x60, 8);
            Field(GameSkillDataClass, "hitItemQuilityList_", 0x68, 8);

            BoxInfoDataClass = Class(ProtodataImage, "Protodata", "BoxInfoData", 0x48);
            Field(BoxInfoDataClass, "boxId_", 0x18, 4);
            Field(BoxInfoDataClass, "itemUid_", 0x20, 8);
            Field(BoxInfoDataClass, "itemCid_", 0x28, 4);
            Field(BoxInfoDataClass, "itemSlotType_", 0x2C, 4);
            Field(BoxInfoDataClass, "itemType_", 0x30, 8);
            Field(BoxInfoDataClass, "itemQuility_", 0x38, 4);
            Field(BoxInfoDataClass, "itemPrice_", 0x3C, 4);
            Field(BoxInfoDataClass, "itemBoxIndex_", 0x40, 4);
        }

        /// <summary>Triggers the one-time registration.</summary>
        public static void EnsureRegistered()
        {
        }

        private static IntPtr Class(IntPtr image, string ns, string name, uint size) => Native.ga_register_class(image, ns, name, size);
        private static IntPtr Field(IntPtr klass, string name, int offset, uint size) => Native.ga_register_field(klass, name, offset, 0, size);
        /// <summary>A static field: its offset is the one it would have in the class's static block; its value lives in its own arena slot.</summary>
        private static IntPtr StaticField(IntPtr klass, string name, int offset, uint size) => Native.ga_register_field(klass, name, offset, 1, size);
        private static IntPtr Method(IntPtr klass, string name, IntPtr code, int paramCount) => Native.ga_register_method(klass, name, code, paramCount);

        public static IntPtr StaticAddress(IntPtr field) => Native.ga_static_field_address(field);

        // ---- objects in the arena ----

        public static IntPtr NewObject(IntPtr klass) => Native.ga_new_object(klass);

        /// <summary>System.String: klass +0, length +16, UTF-16 chars from +20 (NUL-terminated).</summary>
        public static IntPtr NewString(string? value)
        {
            if (value == null) return IntPtr.Zero;
            IntPtr s = Native.ga_alloc((nuint)(20 + 2 * (value.Length + 1)));
            *(IntPtr*)s = StringClass;
            *(int*)(s + 16) = value.Length;
            fixed (char* chars = value)
            {
                Buffer.MemoryCopy(chars, (void*)(s + 20), 2 * value.Length, 2 * value.Length);
            }
            return s;
        }

        public static string? ReadString(IntPtr s)
        {
            if (s == IntPtr.Zero) return null;
            return new string((char*)(s + 20), 0, *(int*)(s + 16));
        }

        /// <summary>Array: klass +0, length +0x18, elements from +0x20.</summary>
        public static IntPtr NewArray(IntPtr arrayClass, int elementSize, int length)
        {
            // A negative length gets no element space but is still stored as the length. In .NET,
            // creating an array with a negative length throws OverflowException instead.
            IntPtr a = Native.ga_alloc((nuint)(0x20 + elementSize * Math.Max(length, 0)));
            *(IntPtr*)a = arrayClass;
            *(long*)(a + 0x18) = length;
            return a;
        }

        /// <summary>List`1: items array +0x10, size +0x18, version +0x1C.</summary>
        public static IntPtr NewList(bool intElements, int capacity = 4)
        {
            // The parameterless List`1 constructor starts from an empty items array and grows it
            // to 4 on the first Add. Here the list gets an items array of capacity slots at once,
            // so by default it has size 0 and capacity 4.
            IntPtr list = NewObject(ListClass);
            *(IntPtr*)(list + 0x10) = intElements ? NewArray(Int32ArrayClass, 4, capacity) : NewArray(ObjectArrayClass, 8, capacity);
            return list;
        }

        public static IntPtr NewIntList(IEnumerable<int>? values)
        {
            IntPtr list = NewList(true);
            if (values != null)
                foreach (int v in values) ListAdd(list, v, 4);
            return list;
        }

        public static int ListCount(IntPtr list) => list == IntPtr.Zero ? 0 : *(int*)(list + 0x18);

        /// <summary>
        /// Reads the items array straight from memory with no check of index against _size or the
        /// array length. The List`1 indexer, by contrast, throws ArgumentOutOfRangeException for an
        /// index outside 0 to Count-1. ListIntAt below does the same with 4-byte slots.
        /// </summary>
        public static IntPtr ListObjectAt(IntPtr list, int index) => *(IntPtr*)(*(IntPtr*)(list + 0x10) + 0x20 + 8 * index);

        public static int ListIntAt(IntPtr list, int index) => *(int*)(*(IntPtr*)(list + 0x10) + 0x20 + 4 * index);

        /// <summary>Appends a 4-byte or 8-byte element, growing the items array as List`1 does.</summary>
        public static void ListAdd(IntPtr list, long value, int elementSize)
        {
            // The whole append runs under a lock on the GameRuntime type, whereas List`1.Add takes
            // no lock and leaves concurrent adds unsynchronized.
            lock (typeof(GameRuntime))
            {
                IntPtr items = *(IntPtr*)(list + 0x10);
                int size = *(int*)(list + 0x18);
                long capacity = items == IntPtr.Zero ? 0 : *(long*)(items + 0x18);
                if (size >= capacity)
                {
                    int newCapacity = (int)Math.Max(4, capacity * 2);
                    IntPtr grown = NewArray(elementSize == 4 ? Int32ArrayClass : ObjectArrayClass, elementSize, newCapacity);
                    if (items != IntPtr.Zero)
                        Buffer.MemoryCopy((void*)(items + 0x20), (void*)(grown + 0x20), elementSize * newCapacity, elementSize * size);
                    *(IntPtr*)(list + 0x10) = grown;
                    items = grown;
                }
                if (elementSize == 4) *(int*)(items + 0x20 + 4 * size) = (int)value;
                else *(long*)(items + 0x20 + 8 * size) = value;
                *(int*)(list + 0x18) = size + 1;
                *(int*)(list + 0x1C) += 1;
            }
        }

        public static string ReadUtf8(IntPtr p) => p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? "";
    }
}
