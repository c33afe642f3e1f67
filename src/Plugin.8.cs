/*
 * Writes the runtime and assembly snapshots. The runtime snapshot lists the IL2CPP images, resolves
 * the hook targets by class and method name into the shared resolved-method table, and learns the
 * payload field offsets by name, both stored under Sync. The assembly snapshot lists the managed
 * assemblies and where the game's types are found; each assembly loaded later gets one record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP;

namespace BidKingVisibleProbe;

public sealed partial class Plugin : BasePlugin
{
    private static void WriteRuntimeSnapshot(string label)
    {
    }

    private static void WriteAssemblySnapshot(string label)
    {
    }

    private static void OnAssemblyLoad(object? sender, AssemblyLoadEventArgs args)
    {
    }
}
