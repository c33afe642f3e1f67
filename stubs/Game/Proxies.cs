/*
 * Stand-in for the game's Il2CppInterop interop assembly (Assembly-CSharp / Protodata / Il2CppSystem
 * proxies): classes deriving Il2CppObjectBase that wrap a native object pointer, expose its fields
 * as properties, and whose game methods call their MethodInfo's native code through
 * NativeDetour.Route. Methods are NoInlining so Harmony prefixes take.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using StandIn;

/// <summary>
/// Fields here are read at fixed offsets from Pointer, and Instance reads its static slot directly.
/// Il2CppInterop's generated proxies instead get each field's offset at runtime from
/// il2cpp_field_get_offset and read statics through il2cpp_field_static_get_value.
/// </summary>
public sealed unsafe class Battle_Main : Il2CppObjectBase
{
    public Battle_Main(IntPtr pointer) : base(pointer) { }

    public static Battle_Main? Instance
    {
        get
        {
            IntPtr p = *(IntPtr*)GameRuntime.StaticAddress(GameRuntime.BattleMainInstanceField);
            return p == IntPtr.Zero ? null : new Battle_Main(p);
        }
        set => *(IntPtr*)GameRuntime.StaticAddress(GameRuntime.BattleMainInstanceField) = value?.Pointer ?? IntPtr.Zero;
    }

    public Battle_Handler? handler
    {
        get { IntPtr p = *(IntPtr*)(Pointer + 0x10); return p == IntPtr.Zero ? null : new Battle_Handler(p); }
        set => *(IntPtr*)(Pointer + 0x10) = value?.Pointer ?? IntPtr.Zero;
    }

    public WareHouseData? wareHouse
    {
        get { IntPtr p = *(IntPtr*)(Pointer + 0x18); return p == IntPtr.Zero ? null : new WareHouseData(p); }
        set => *(IntPtr*)(Pointer + 0x18) = value?.Pointer ?? IntPtr.Zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBattleItemSync(Il2CppSystem.Collections.Generic.List<BattleGridItemData> items)
    {
        // Jumps straight to the code pointer at MethodInfo+0. Il2CppInterop's generated methods
        // call il2cpp_runtime_invoke instead and rethrow an IL2CPP exception as a managed one.
        Call.OneArg(Pointer, items?.Pointer ?? IntPtr.Zero, GameRuntime.OnBattleItemSyncMethod);
    }
}

public sealed unsafe class WareHouseData : Il2CppObjectBase
{
    public WareHouseData(IntPtr pointer) : base(pointer) { }

    public Il2CppSystem.Collections.Generic.List<BattleGridItemData>? items
    {
        get { IntPtr p = *(IntPtr*)(Pointer + 0x10); return p == IntPtr.Zero ? null : new Il2CppSystem.Collections.Generic.List<BattleGridItemData>(p); }
        set => *(IntPtr*)(Pointer + 0x10) = value?.Pointer ?? IntPtr.Zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItem(BattleGridItemData item)
    {
        Call.OneArg(Pointer, item?.Pointer ?? IntPtr.Zero, GameRuntime.AddItemMethod);
    }
}

public sealed unsafe class Battle_Handler : Il2CppObjectBase
{
    public Battle_Handler(IntPtr pointer) : base(pointer) { }

    public long uuid { get => *(long*)(Pointer + 0x28); set => *(long*)(Pointer + 0x28) = value; }
    public int gameMatchMapId { get => *(int*)(Pointer + 0x30); set => *(int*)(Pointer + 0x30) = value; }
    public int gameMapId { get => *(int*)(Pointer + 0x34); set => *(int*)(Pointer + 0x34) = value; }
    public bool isInBattle { get => *(byte*)(Pointer + 0x54) != 0; set => *(byte*)(Pointer + 0x54) = (byte)(value ? 1 : 0); }
    /// <summary>
    /// Stores the new string pointer with a plain write. Il2CppInterop's generated setters for
    /// reference fields go through il2cpp_gc_wbarrier_set_field.
    /// </summary>
    public string? roomUid { get => GameRuntime.ReadString(*(IntPtr*)(Pointer + 0x58)); set => *(IntPtr*)(Pointer + 0x58) = GameRuntime.NewString(value); }
    public string? SendAuctionName { get => GameRuntime.ReadString(*(IntPtr*)(Pointer + 0x68)); set => *(IntPtr*)(Pointer + 0x68) = GameRuntime.NewString(value); }
    public int roundNum { get => *(int*)(Pointer + 0x7C); set => *(int*)(Pointer + 0x7C) = value; }
    public int before_roundNum { get => *(int*)(Pointer + 0x80); set => *(int*)(Pointer + 0x80) = value; }
    public string? CurGameUid { get => GameRuntime.ReadString(*(IntPtr*)(Pointer + 0x90)); set => *(IntPtr*)(Pointer + 0x90) = GameRuntime.NewString(value); }
    public int curRound { get => *(int*)(Pointer + 0xC8); set => *(int*)(Pointer + 0xC8) = value; }
    public int prevAuction { get => *(int*)(Pointer + 0xCC); set => *(int*)(Pointer + 0xCC) = value; }

    public Il2CppSystem.Collections.Generic.List<BattleGridItemData>? battleGridItemDatas
    {
        get { IntPtr p = *(IntPtr*)(Pointer + 0xE0); return p == IntPtr.Zero ? null : new Il2CppSystem.Collections.Generic.List<BattleGridItemData>(p); }
        set => *(IntPtr*)(Pointer + 0xE0) = value?.Pointer ?? IntPtr.Zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealSkillData(Protodata.GameSkillData skillData)
    {
        Call.OneArg(Pointer, skillData?.Pointer ?? IntPtr.Zero, GameRuntime.DealSkillDataMethod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealSkillDataAsync(Protodata.GameSkillData skillData)
    {
        Call.OneArg(Pointer, skillData?.Pointer ?? IntPtr.Zero, GameRuntime.DealSkillDataAsyncMethod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnterBattle(Il2CppObjectBase? msg)
    {
        Call.OneArg(Pointer, msg?.Pointer ?? IntPtr.Zero, GameRuntime.OnEnterBattleMethod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void S2C_OnRoundStart(Il2CppObjectBase? msg)
    {
        Call.OneArg(Pointer, msg?.Pointer ?? IntPtr.Zero, GameRuntime.S2COnRoundStartMethod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterRound(int roomId, int mapId)
    {
        Call.TwoInts(Pointer, roomId, mapId, GameRuntime.EnterRoundMethod);
    }
}

public sealed unsafe class ConstantConfig : Il2CppObjectBase
{
    public ConstantConfig(IntPtr pointer) : base(pointer) { }

    public static int temporary_user_Mapid
    {
        get => *(int*)GameRuntime.StaticAddress(GameRuntime.MapIdField);
        set => *(int*)GameRuntime.StaticAddress(GameRuntime.MapIdField) = value;
    }

    public static int temporary_user_Heroid
    {
        get => *(int*)GameRuntime.StaticAddress(GameRuntime.HeroIdField);
        set => *(int*)GameRuntime.StaticAddress(GameRuntime.HeroIdField) = value;
    }
}

public sealed unsafe class BattleGridItemData : Il2CppObjectBase
{
    public BattleGridItemData(IntPtr pointer) : base(pointer) { }

    public long uuid { get => *(long*)(Pointer + 0x10); set => *(long*)(Pointer + 0x10) = value; }
    public int itemId { get => *(int*)(Pointer + 0x18); set => *(int*)(Pointer + 0x18) = value; }
    public Il2CppSystem.Collections.Generic.List<int>? size
    {
        get { IntPtr p = *(IntPtr*)(Pointer + 0x20); return p == IntPtr.Zero ? null : new Il2CppSystem.Collections.Generic.List<int>(p); }
        set => *(IntPtr*)(Pointer + 0x20) = value?.Pointer ?? IntPtr.Zero;
    }
    public int rank { get => *(int*)(Pointer + 0x28); set => *(int*)(Pointer + 0x28) = value; }
    public int pos { get => *(int*)(Pointer + 0x2C); set => *(int*)(Pointer + 0x2C) = value; }
    public int rotate { get => *(int*)(Pointer + 0x30); set => *(int*)(Pointer + 0x30) = value; }
    public int sizeCount { get => *(int*)(Pointer + 0x34); set => *(int*)(Pointer + 0x34) = value; }
    public int price { get => *(int*)(Pointer + 0x38); set => *(int*)(Pointer + 0x38) = value; }
    public Il2CppSystem.Collections.Generic.List<int>? itemType
    {
        get { IntPtr p = *(IntPtr*)(Pointer + 0x40); return p == IntPtr.Zero ? null : new Il2CppSystem.Collections.Generic.List<int>(p); }
        set => *(IntPtr*)(Pointer + 0x40) = value?.Pointer ?? IntPtr.Zero;
    }
}

namespace Protodata
{
    public sealed unsafe class GameSkillData : Il2CppObjectBase
    {
        public GameSkillData(IntPtr pointer) : base(pointer) { }

        public int skillCid_ { get => *(int*)(Pointer + 0x18); set => *(int*)(Pointer + 0x18) = value; }
        public int heroCid_ { get => *(int*)(Pointer + 0x1C); set => *(int*)(Pointer + 0x1C) = value; }
        public int mapCid_ { get => *(int*)(Pointer + 0x20); set => *(int*)(Pointer + 0x20) = value; }
        public int itemCid_ { get => *(int*)(Pointer + 0x24); set => *(int*)(Pointer + 0x24) = value; }
        public int castRound_ { get => *(int*)(Pointer + 0x30); set => *(int*)(Pointer + 0x30) = value; }
        public Il2CppSystem.Collections.Generic.List<BoxInfoData>? hitBoxList_
        {
            get { IntPtr p = *(IntPtr*)(Pointer + 0x38); return p == IntPtr.Zero ? null : new Il2CppSystem.Collections.Generic.List<BoxInfoData>(p); }
            set => *(IntPtr*)(Pointer + 0x38) = value?.Pointer ?? IntPtr.Zero;
        }
        public int hitItemTotalPrice_ { get => *(int*)(Pointer + 0x58); set => *(int*)(Pointer + 0x58) = value; }
    }

    public sealed unsafe class BoxInfoData : Il2CppObjectBase
    {
        public BoxInfoData(IntPtr pointer) : base(pointer) { }

        public int boxId_ { get => *(int*)(Pointer + 0x18); set => *(int*)(Pointer + 0x18) = value; }
        public long itemUid_ { get => *(long*)(Pointer + 0x20); set => *(long*)(Pointer + 0x20) = value; }
        public int itemCid_ { get => *(int*)(Pointer + 0x28); set => *(int*)(Pointer + 0x28) = value; }
        public int itemSlotType_ { get => *(int*)(Pointer + 0x2C); set => *(int*)(Pointer + 0x2C) = value; }
        public int itemQuility_ { get => *(int*)(Pointer + 0x38); set => *(int*)(Pointer + 0x38) = value; }
        public int itemPrice_ { get => *(int*)(Pointer + 0x3C); set => *(int*)(Pointer + 0x3C) = value; }
        public int itemBoxIndex_ { get => *(int*)(Pointer + 0x40); set => *(int*)(Pointer + 0x40) = value; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Minimal List`1 proxy: items array +0x10, size +0x18.</summary>
    public sealed unsafe class List<T> : Il2CppObjectBase
    {
        public List(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Reads the size word directly. Il2CppInterop's List`1 proxy calls the game's get_Count
        /// and also offers an indexer and Add, which this stub lacks.
        /// </summary>
        public int Count => *(int*)(Pointer + 0x18);

        /// <summary>The raw 8-byte (object) or 4-byte (int) element, widened to IntPtr.</summary>
        public IntPtr RawItem(int index)
        {
            if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
            return typeof(T) == typeof(int) ? (IntPtr)GameRuntime.ListIntAt(Pointer, index) : GameRuntime.ListObjectAt(Pointer, index);
        }
    }
}
