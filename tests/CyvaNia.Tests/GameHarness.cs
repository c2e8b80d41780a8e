using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace CyvaNia.Tests;

/// <summary>Game runs share the engine stand-in's process-wide state, so they never run in parallel.</summary>
[CollectionDefinition("Game", DisableParallelization = true)]
public sealed class GameCollection;

/// <summary>Runs the game through the host as its start command does, with a fresh user:// folder.</summary>
internal static class Game
{
    /// <summary>The repository's root folder, above this test's build output.</summary>
    public static readonly string Root = Path.GetDirectoryName(RepoData.Root)!;

    // The scene statics as a new process has them; an earlier run in this one may have set them.
    private static readonly (string? Mission, string? Return) Defaults = (SimHost.MissionPath, SimHost.ReturnScene);

    public static (int Code, string Output, string UserDir) Run(string[] args, string input = "", params (string Name, string? Value)[] env)
    {
        string user = Directory.CreateTempSubdirectory("cyvania-user-").FullName;
        var saved = env.Select(e => (e.Name, Environment.GetEnvironmentVariable(e.Name))).Append(("XDG_DATA_HOME", Environment.GetEnvironmentVariable("XDG_DATA_HOME"))).ToList();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", user);
        (SimHost.MissionPath, SimHost.ReturnScene, SimHost.PendingReplay) = (Defaults.Mission, Defaults.Return, null);
        foreach (var (name, value) in env) Environment.SetEnvironmentVariable(name, value);
        try
        {
            var output = new StringWriter();
            int code = GodotHost.Host.Run(args, new StringReader(input), output);
            return (code, output.ToString(), Path.Combine(user, "godot", "app_userdata", "CyvaNia"));
        }
        finally
        {
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <summary>A console script file (<c>@tick command</c> lines) for CYVANIA_CONSOLE_SCRIPT.</summary>
    public static string Script(string lines)
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, lines);
        return file;
    }
}

/// <summary>A child process from this test's build output; its output is collected, every wait is bounded.</summary>
internal sealed class Child : IDisposable
{
    private readonly Process _process = new();
    private readonly StringBuilder _output = new();

    public Child(string dll, string cwd, string[] args, params (string Name, string Value)[] env)
    {
        _process.StartInfo = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, dll), .. args])
            { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in env) _process.StartInfo.Environment[name] = value;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public string Port => Regex.Match(Output, @"listening on 127\.0\.0\.1:(\d+)").Groups[1].Value;

    public void WaitFor(string text, int times = 1)
    {
        for (var clock = Stopwatch.StartNew(); Regex.Count(Output, Regex.Escape(text)) < times; Thread.Sleep(50))
            Assert.True(clock.Elapsed.TotalSeconds < 30, $"no '{text}' after 30 s:\n{Output}");
    }

    public int Exit()
    {
        Assert.True(_process.WaitForExit(45_000), "still running after 45 s:\n" + Output);
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Stop()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }

    public void Dispose()
    {
        if (!_process.HasExited) Stop();
        _process.Dispose();
    }
}
