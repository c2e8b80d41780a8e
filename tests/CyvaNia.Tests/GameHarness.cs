namespace CyvaNia.Tests;

/// <summary>Game runs share the engine stand-in's process-wide state, so they never run in parallel.</summary>
[CollectionDefinition("Game", DisableParallelization = true)]
public sealed class GameCollection;

/// <summary>Runs the game through the host as its start command does, with a fresh user:// folder.</summary>
internal static class Game
{
    public static (int Code, string Output, string UserDir) Run(string[] args, string input = "", params (string Name, string? Value)[] env)
    {
        string user = Directory.CreateTempSubdirectory("cyvania-user-").FullName;
        var saved = env.Select(e => (e.Name, Environment.GetEnvironmentVariable(e.Name))).ToList();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", user);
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
}
