/*
 * Stand-in for MonoMod.RuntimeDetour.NativeDetour. No machine code is rewritten: Apply records
 * from -> to in a static table, and the game stand-in sends each native call through Route, which
 * returns the applied target for a code pointer, or the code itself. The trampoline calls the
 * original code directly.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace MonoMod.RuntimeDetour
{
    public sealed class NativeDetour
    {
        private static readonly ConcurrentDictionary<IntPtr, IntPtr> Applied = new();
        private readonly IntPtr _from;
        private readonly IntPtr _to;

        public NativeDetour(IntPtr from, IntPtr to)
        {
            _from = from;
            _to = to;
        }

        public void Apply()
        {
            Applied[_from] = _to;
        }

        public T GenerateTrampoline<T>() where T : Delegate
        {
            return Marshal.GetDelegateForFunctionPointer<T>(_from);
        }

        public static IntPtr Route(IntPtr code)
        {
            return Applied.TryGetValue(code, out var target) ? target : code;
        }
    }
}
