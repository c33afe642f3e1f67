/*
 * Stand-in for Il2CppInterop, the loader's bridge to IL2CPP objects: the base class of the
 * interop proxy types, holding the native object pointer, and one empty type per namespace the
 * plug-in imports.
 */
using System;

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    public static class Il2CppApi
    {
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        public IntPtr Pointer { get; }
    }
}
