using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

/// <summary>Runs the example host, or one of this assembly's scenarios (which boot the same
/// way), in a process of its own with the given input, and keeps what it printed.</summary>
public sealed class Output
{
    public int Code;
    public string Text;
    public string[] Lines => Text.Split('\n');
    public bool Has(string part) => Text.Contains(part);
    public int Count(string part) => Lines.Count(l => l.Contains(part));
    public string Line(string part) => Lines.FirstOrDefault(l => l.Contains(part));
    public override string ToString() => Text;
}

public static class Play
{
    static readonly string Dir = AppContext.BaseDirectory;
    /// <summary>The harness writes its report under this folder, relative to the working folder.</summary>
    const string HarnessRoot = "C:/Users/talnodex/Documents/Codex/2026-11-01/x/work/";

    public static Output Example(string input, params string[] args) =>
        Start(Path.Combine(Dir, "Example.dll"), input, args);

    public static Output Scenario(string name, string input = "", params string[] args) =>
        Start(Path.Combine(Dir, "Tests.dll"), input, new[] { "--scenario", name }.Concat(args).ToArray());

    static Output Start(string dll, string input, string[] args)
    {
        string work = Path.Combine(Path.GetTempPath(), "shodai-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(work, HarnessRoot));
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(dll);
        foreach (var a in args) info.ArgumentList.Add(a);
        using var process = Process.Start(info);
        var error = process.StandardError.ReadToEndAsync();
        var text = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        if (!process.WaitForExit(900_000)) { process.Kill(true); throw new TimeoutException(string.Join(" ", args)); }
        return new Output { Code = process.ExitCode, Text = text.Result + error.Result };
    }
}

/// <summary>Entry point of a scenario process: boots like the example host and runs the named
/// static method of <see cref="Scenarios"/>.</summary>
public static class ScenarioMain
{
    public static int Main(string[] args)
    {
        var method = typeof(Scenarios).GetMethod(args[1], BindingFlags.Public | BindingFlags.Static);
        return (int)method.Invoke(null, new object[] { args });
    }
}
