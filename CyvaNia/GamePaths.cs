using Godot;

namespace CyvaNia;

/// Locates the shared data folder: beside the project in a repo checkout, else beside the executable.
public static class GamePaths
{
    /// Absolute path of a <paramref name="relative"/> data path, probing the repo layout, else an export layout beside the executable.
    public static string DataPath(string relative)
    {
        var repo = ProjectSettings.GlobalizePath("res://").PathJoin("..").PathJoin("data");
        // A repo checkout wins whenever ../data exists; otherwise the path beside the executable
        // is used unchecked.
        var bundle = DirAccess.DirExistsAbsolute(repo) ? repo
                   : OS.GetExecutablePath().GetBaseDir().PathJoin("data");
        return bundle.PathJoin(relative);
    }
}
