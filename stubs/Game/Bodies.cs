/*
 * Stand-in for the game's compiled (IL2CPP) method bodies: the native code behind each
 * MethodInfo. Each is an [UnmanagedCallersOnly] cdecl function; every target has its own body,
 * except OnEnterBattle and S2C_OnRoundStart, which share one (as folded code does). Calls the
 * game makes from native code (the async state machines' MoveNext) go through NativeDetour.Route.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MonoMod.RuntimeDetour;

namespace StandIn
{
    internal static unsafe class Bodies
    {
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void OnBattleItemSync(IntPtr instance, IntPtr list, IntPtr method)
        {
        }

        /// <summary>WareHouseData.AddItem: appends the item to the warehouse's items list (+0x10).</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void AddItem(IntPtr instance, IntPtr item, IntPtr method)
        {
            try
            {
                if (instance == IntPtr.Zero) return;
                IntPtr list = *(IntPtr*)(instance + 0x10);
                if (list == IntPtr.Zero)
                {
                    list = GameRuntime.NewList(false);
                    *(IntPtr*)(instance + 0x10) = list;
                }
                GameRuntime.ListAdd(list, (long)item, 8);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[game stand-in] AddItem failed: " + ex);
            }
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void DealSkillData(IntPtr instance, IntPtr skillData, IntPtr method)
        {
        }

        /// <summary>Battle_Handler.DealSkillDataAsync: builds its state machine and runs MoveNext.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void DealSkillDataAsync(IntPtr instance, IntPtr skillData, IntPtr method)
        {
            try
            {
                IntPtr sm = GameRuntime.NewObject(GameRuntime.DealSkillDataAsyncStateClass);
                *(int*)(sm + 0x10) = -1;
                *(IntPtr*)(sm + 0x18) = instance;
                *(IntPtr*)(sm + 0x20) = skillData;
                Call.NoArg(sm, GameRuntime.DealSkillDataAsyncMoveNextMethod);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[game stand-in] DealSkillDataAsync failed: " + ex);
            }
        }

        /// <summary>Shared body of Battle_Handler.OnEnterBattle and Battle_Handler.S2C_OnRoundStart.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void HandlerMessage(IntPtr instance, IntPtr message, IntPtr method)
        {
        }

        /// <summary>Battle_Handler.EnterRound(roomId, mapId): builds its state machine and runs MoveNext.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void EnterRound(IntPtr instance, int roomId, int mapId, IntPtr method)
        {
            try
            {
                IntPtr sm = GameRuntime.NewObject(GameRuntime.EnterRoundStateClass);
                *(int*)(sm + 0x10) = -1;
                *(IntPtr*)(sm + 0x18) = instance;
                *(int*)(sm + 0x20) = roomId;
                *(int*)(sm + 0x24) = mapId;
                Call.NoArg(sm, GameRuntime.EnterRoundMoveNextMethod);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[game stand-in] EnterRound failed: " + ex);
            }
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void DealSkillDataAsyncMoveNext(IntPtr stateMachine, IntPtr method)
        {
            if (stateMachine != IntPtr.Zero) *(int*)(stateMachine + 0x10) = -2;
        }

        /// <summary>
        /// &lt;EnterRound&gt;d__27.MoveNext: on the handler (&lt;&gt;4__this) sets before_roundNum to the old
        /// round, roundNum and curRound to the next round (1-based), gameMapId to mapId, isInBattle to 1.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void EnterRoundMoveNext(IntPtr stateMachine, IntPtr method)
        {
            if (stateMachine == IntPtr.Zero) return;
            IntPtr handler = *(IntPtr*)(stateMachine + 0x18);
            if (handler != IntPtr.Zero)
            {
                int previous = *(int*)(handler + 0x7C);
                *(int*)(handler + 0x80) = previous;
                *(int*)(handler + 0x7C) = previous + 1;
                *(int*)(handler + 0xC8) = previous + 1;
                *(int*)(handler + 0x34) = *(int*)(stateMachine + 0x24);
                *(byte*)(handler + 0x54) = 1;
            }
            *(int*)(stateMachine + 0x10) = -2;
        }
    }

    /// <summary>
    /// Calls a MethodInfo's native code the way an interop assembly does: the code pointer at
    /// MethodInfo+0, sent through NativeDetour.Route so an applied detour sees the call.
    /// </summary>
    public static unsafe class Call
    {
        public static void OneArg(IntPtr instance, IntPtr arg, IntPtr methodInfo)
        {
            IntPtr code = NativeDetour.Route(*(IntPtr*)methodInfo);
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, void>)code)(instance, arg, methodInfo);
        }

        public static void NoArg(IntPtr instance, IntPtr methodInfo)
        {
            IntPtr code = NativeDetour.Route(*(IntPtr*)methodInfo);
            ((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, void>)code)(instance, methodInfo);
        }

        public static void TwoInts(IntPtr instance, int a, int b, IntPtr methodInfo)
        {
            IntPtr code = NativeDetour.Route(*(IntPtr*)methodInfo);
            ((delegate* unmanaged[Cdecl]<IntPtr, int, int, IntPtr, void>)code)(instance, a, b, methodInfo);
        }
    }
}
