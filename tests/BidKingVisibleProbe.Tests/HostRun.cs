/*
 * Starts the built example host with dotnet as a child process, gives it fresh temp data and
 * config folders through the XDG variables, and parses the JSON-lines log it wrote. An optional
 * mode file is written before launch. Run removes every inherited BIDKING_ variable before
 * applying Environment, so a test sees only the switches it sets. Records adds JsonElement helpers
 * that filter records by kind and read string or true fields, returning null or false when a field
 * is absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BidKingVisibleProbe.Tests;

/// <summary>
/// Runs the built example host as a child process with its own environment, mode file and temp
/// folders, and reads back the log it wrote.
/// </summary>
public sealed class HostRun
{
    /// <summary>
    /// Resolved once per test process; if no ancestor holds examples/Host, the throw happens during
    /// type initialization and every test using HostRun fails.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();

    /// <summary>
    /// Each instance gets its own folders, so separate runs never share a log, while two Run calls
    /// on one instance write to the same path.
    /// </summary>
    public string DataHome { get; } = Directory.CreateTempSubdirectory("probe-data-").FullName;
    public string ConfigHome { get; } = Directory.CreateTempSubdirectory("probe-config-").FullName;
    public Dictionary<string, string> Environment { get; } = new();
    public string? ModeFileText { get; init; }
    public string ScenarioPath { get; init; } = Path.Combine(RepoRoot, "examples", "scenario.json");

    /// <summary>
    /// Must match where the host writes under XDG_DATA_HOME; ReadLog throws FileNotFoundException
    /// if the host never created the file.
    /// </summary>
    public string LogPath => Path.Combine(DataHome, "com.garratix.assistant", "runtime-capture", "bidking-bepinex-visible-probe.jsonl");

    public List<JsonElement> Run(double seconds)
    {
        // Null leaves no mode file at all; the file must exist before the host starts for it to be
        // read at launch.
        if (ModeFileText != null)
        {
            var modeDir = Path.Combine(DataHome, "com.garratix.assistant", "runtime-capture");
            Directory.CreateDirectory(modeDir);
            File.WriteAllText(Path.Combine(modeDir, "bepinex-probe-mode.txt"), ModeFileText);
        }

        var hostDll = Path.Combine(RepoRoot, "examples", "Host", "bin", Configuration(), "net10.0", "Host.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(hostDll);
        start.ArgumentList.Add(ScenarioPath);
        // Invariant culture keeps a decimal point, so 2.5 is passed as "2.5" and never as "2,5"
        // under a comma locale.
        start.ArgumentList.Add(seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        start.Environment["XDG_DATA_HOME"] = DataHome;
        start.Environment["XDG_CONFIG_HOME"] = ConfigHome;
        // ToList copies the matching keys first, so removing them does not change the collection
        // being enumerated.
        foreach (var key in start.Environment.Keys.Where(k => k.StartsWith("BIDKING_", StringComparison.Ordinal)).ToList())
        {
            start.Environment.Remove(key);
        }
        foreach (var pair in Environment)
        {
            start.Environment[pair.Key] = pair.Value;
        }

        using var process = Process.Start(start)!;
        // stderr is read asynchronously while stdout is drained here, so neither pipe can fill up
        // and stall the child.
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        // The host gets its requested run time plus 60 seconds; on timeout the whole process tree
        // is killed before throwing.
        if (!process.WaitForExit(TimeSpan.FromSeconds(seconds + 60)))
        {
            process.Kill(true);
            throw new TimeoutException("host did not exit");
        }
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"host exited {process.ExitCode}: {stderr.Result}");
        }
        return ReadLog();
    }

    public List<JsonElement> ReadLog()
    {
        // Blank lines are skipped, and Clone detaches each root element from its JsonDocument.
        return File.ReadAllLines(LogPath)
            .Where(line => line.Length > 0)
            .Select(line => JsonDocument.Parse(line).RootElement.Clone())
            .ToList();
    }

    /// <summary>
    /// For an output folder such as bin/Debug/net10.0 this yields Debug, so the host must be built
    /// in the same configuration as the tests.
    /// </summary>
    private static string Configuration()
    {
        return new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "examples", "Host")))
        {
            dir = dir.Parent;
        }
        return dir?.FullName ?? throw new DirectoryNotFoundException("repo root");
    }
}

public static class Records
{
    public static IEnumerable<JsonElement> OfKind(this IEnumerable<JsonElement> records, string kind)
    {
        // GetProperty throws KeyNotFoundException if any record lacks a kind field.
        return records.Where(r => r.GetProperty("kind").GetString() == kind);
    }

    public static string? Str(this JsonElement record, string name)
    {
        // A missing field or a non-string value, such as a number, gives null.
        return record.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    public static bool Flag(this JsonElement record, string name)
    {
        // Only a JSON true gives true; false, missing or non-boolean values all give false.
        return record.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    }
}
