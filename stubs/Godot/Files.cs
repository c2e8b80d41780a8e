// Part of the Godot engine stand-in for CyvaNia (not the real engine).
using System.Globalization;
using System.Text;
using Godot.Collections;

namespace Godot;

/// <summary>res:// is the folder holding project.godot; user:// is Godot's per-user data folder for the project.</summary>
public static class ProjectSettings
{
    private static readonly List<(string section, string key, Variant value)> Entries = new();
    internal static string ResDir = "";

    /// <summary>Finds and reads project.godot: the given folder, else CyvaNia/ in the working folder,
    /// the executable's folder or any of their parents.</summary>
    internal static void Load(string? projectDir)
    {
        Entries.Clear();
        projectDir ??= Find(Directory.GetCurrentDirectory()) ?? Find(AppContext.BaseDirectory) ?? Directory.GetCurrentDirectory();
        ResDir = Path.GetFullPath(projectDir);
        string file = Path.Combine(ResDir, "project.godot");
        if (File.Exists(file))
            foreach (var (s, k, v) in TextFormat.ParseSections(File.ReadAllText(file))) Entries.Add((s, k, v));
    }

    private static string? Find(string start)
    {
        for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
        {
            if (File.Exists(Path.Combine(d.FullName, "project.godot"))) return d.FullName;
            if (File.Exists(Path.Combine(d.FullName, "CyvaNia", "project.godot"))) return Path.Combine(d.FullName, "CyvaNia");
        }
        return null;
    }

    internal static IEnumerable<(string key, Variant value)> Section(string section)
        => Entries.Where(e => e.section == section).Select(e => (e.key, e.value));

    public static Variant GetSetting(string name, Variant defaultValue = default)
    {
        // Only entries written in project.godot can be found here, and any other name returns
        // defaultValue, whereas Godot also knows the engine's built-in default for each setting
        // that the file leaves out.
        int slash = name.IndexOf('/');
        foreach (var e in Entries)
            if (e.section == name[..Math.Max(0, slash)] && e.key == name[(slash + 1)..]) return e.value;
        return defaultValue;
    }

    internal static string UserDir
    {
        get
        {
            // Always builds the Linux layout (XDG_DATA_HOME, else ~/.local/share, then
            // godot/app_userdata/name) whatever the system, while Godot uses other folders on
            // Windows and macOS and honours the custom user folder setting.
            string? data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
            string name = GetSetting("application/config/name", "CyvaNia").AsString();
            return Path.Combine(data, "godot", "app_userdata", name);
        }
    }

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return ResDir.TrimEnd('/') + "/" + path[6..];
        if (path.StartsWith("user://"))
        {
            // Creates the user folder as a side effect of resolving the path, which Godot's
            // GlobalizePath does not do.
            Directory.CreateDirectory(UserDir);
            return UserDir.TrimEnd('/') + "/" + path[7..];
        }
        return path;
    }

}

/// <summary>A file opened through Godot paths; writes are thread-safe.</summary>
public partial class FileAccess : RefCounted
{
    [Flags] public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    [ThreadStatic] private static Error _openError;
    private readonly FileStream _stream;
    private readonly string _path;

    private FileAccess(FileStream stream, string path) { _stream = stream; _path = path; }

    public static FileAccess? Open(string path, ModeFlags flags)
    {
        string full = ProjectSettings.GlobalizePath(path);
        try
        {
            var mode = flags == ModeFlags.Read || flags == ModeFlags.ReadWrite ? FileMode.Open : FileMode.Create;
            var access = flags == ModeFlags.Read ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
            var fs = new FileStream(full, mode, access, FileShare.ReadWrite | FileShare.Delete);
            _openError = Error.Ok;
            return new FileAccess(fs, full);
        }
        catch (FileNotFoundException) { _openError = Error.FileNotFound; }
        catch (DirectoryNotFoundException) { _openError = flags == ModeFlags.Read ? Error.FileNotFound : Error.FileCantOpen; }
        catch (UnauthorizedAccessException) { _openError = Error.FileNoPermission; }
        catch (IOException) { _openError = Error.FileCantOpen; }
        return null;
    }

    public static Error GetOpenError() => _openError;

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    public static byte[] GetFileAsBytes(string path)
    {
        try { return File.ReadAllBytes(ProjectSettings.GlobalizePath(path)); }
        catch (IOException) { return System.Array.Empty<byte>(); }
        catch (UnauthorizedAccessException) { return System.Array.Empty<byte>(); }
    }

    public string GetPathAbsolute() => _path;

    public void StoreString(string s) => StoreBuffer(Encoding.UTF8.GetBytes(s));

    public void StoreLine(string line) => StoreString(line + "\n");

    public void StoreBuffer(byte[] buffer)
    {
        lock (_stream) _stream.Write(buffer);
    }

    public void Flush()
    {
        lock (_stream) _stream.Flush();
    }

    /// <summary>As in Godot, closing raises nothing: a final flush that fails (a full disk) is dropped.</summary>
    public void Close()
    {
        lock (_stream) try { _stream.Dispose(); } catch (IOException) { }
    }

    protected override void Dispose(bool disposing) => Close();
}

public partial class DirAccess : RefCounted
{
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.CantCreate; }
    }

    public static bool DirExistsAbsolute(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path));

    public static string[] GetFilesAt(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        if (!Directory.Exists(full)) return System.Array.Empty<string>();
        return Directory.GetFiles(full).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;
    }

    public static Error RemoveAbsolute(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        try
        {
            if (File.Exists(full)) File.Delete(full);
            else if (Directory.Exists(full)) Directory.Delete(full);
            else return Error.Failed;
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.Failed; }
    }
}

/// <summary>Godot's INI-like config text: [section] then key=value in Godot's value syntax.</summary>
public partial class ConfigFile : RefCounted
{
    private readonly List<(string section, List<(string key, Variant value)> keys)> _sections = new();

    private List<(string key, Variant value)>? Keys(string section, bool create)
    {
        foreach (var s in _sections) if (s.section == section) return s.keys;
        if (!create) return null;
        var keys = new List<(string, Variant)>();
        _sections.Add((section, keys));
        return keys;
    }

    public void SetValue(string section, string key, Variant value)
    {
        var keys = Keys(section, true)!;
        int i = keys.FindIndex(k => k.key == key);
        if (value.VariantType == Variant.Type.Nil)
        {
            if (i >= 0) keys.RemoveAt(i);
            if (keys.Count == 0) _sections.RemoveAll(s => s.section == section);
        }
        else if (i >= 0) keys[i] = (key, value);
        else keys.Add((key, value));
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        var keys = Keys(section, false);
        int i = keys?.FindIndex(k => k.key == key) ?? -1;
        if (i >= 0) return keys![i].value;
        if (@default.VariantType == Variant.Type.Nil)
            GD.PrintErr($"ERROR: Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    public bool HasSectionKey(string section, string key) => Keys(section, false)?.Any(k => k.key == key) == true;

    public void EraseSectionKey(string section, string key) => SetValue(section, key, default);

    public Error Load(string path)
    {
        string full = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(full)) return Error.FileNotFound;
        _sections.Clear();
        try
        {
            foreach (var (s, k, v) in TextFormat.ParseSections(File.ReadAllText(full))) SetValue(s, k, v);
            return Error.Ok;
        }
        catch (IOException) { return Error.FileCantOpen; }
        catch (FormatException e)
        {
            GD.PrintErr($"ERROR: ConfigFile parse error: {e.Message}");
            return Error.ParseError;
        }
    }

    public Error Save(string path)
    {
        var sb = new StringBuilder();
        foreach (var (section, keys) in _sections)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in keys) sb.Append(key).Append('=').Append(TextFormat.Write(value)).Append('\n');
        }
        try
        {
            File.WriteAllText(ProjectSettings.GlobalizePath(path), sb.ToString());
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantWrite; }
    }
}

public partial class Json : RefCounted
{
    /// <summary>Godot's JSON text: keys sorted by default; with an indent, one entry per line and ": " separators.</summary>
    public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
    {
        // fullPrecision is never read, so doubles that are not whole always use round-trip digits,
        // while Godot writes full precision only when that argument is true.
        var sb = new StringBuilder();
        Write(sb, data, indent, sortKeys, "");
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, Variant v, string indent, bool sort, string cur)
    {
        string nl = indent.Length > 0 ? "\n" : "", inner = cur + indent;
        switch (v.Obj)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
            case double d:
                sb.Append(d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture));
                break;
            case Dictionary dict:
                var entries = dict.Select(kv => (key: kv.Key.ToString(), kv.Value)).ToList();
                if (sort) entries = entries.OrderBy(e => e.key, StringComparer.Ordinal).ToList();
                sb.Append('{').Append(entries.Count > 0 ? nl : "");
                for (int i = 0; i < entries.Count; i++)
                {
                    sb.Append(inner).Append(Quote(entries[i].key)).Append(indent.Length > 0 ? ": " : ":");
                    Write(sb, entries[i].Value, indent, sort, inner);
                    sb.Append(i < entries.Count - 1 ? "," : "").Append(nl);
                }
                sb.Append(entries.Count > 0 ? cur : "").Append('}');
                break;
            case string or StringName or NodePath: sb.Append(Quote(v.ToString())); break;
            case System.Collections.IEnumerable list:
                var items = list.Cast<object?>().Select(Variant.From).ToList();
                sb.Append('[').Append(items.Count > 0 ? nl : "");
                for (int i = 0; i < items.Count; i++)
                {
                    sb.Append(inner);
                    Write(sb, items[i], indent, sort, inner);
                    sb.Append(i < items.Count - 1 ? "," : "").Append(nl);
                }
                sb.Append(items.Count > 0 ? cur : "").Append(']');
                break;
            default: sb.Append(Quote(v.ToString())); break;
        }
    }

    private static string Quote(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in s)
            sb.Append(c switch
            {
                '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", '\b' => "\\b", '\f' => "\\f",
                < ' ' => $"\\u{(int)c:x4}",
                _ => c.ToString(),
            });
        return sb.Append('"').ToString();
    }
}

/// <summary>Godot's text value syntax (config files, project.godot): reading and writing.</summary>
internal static class TextFormat
{
    internal static IEnumerable<(string section, string key, Variant value)> ParseSections(string text)
    {
        string section = "";
        int i = 0;
        while (true)
        {
            SkipSpace(text, ref i, true);
            if (i >= text.Length) yield break;
            if (text[i] == ';' || text[i] == '#') { while (i < text.Length && text[i] != '\n') i++; continue; }
            if (text[i] == '[')
            {
                int end = text.IndexOf(']', i);
                if (end < 0) throw new FormatException("unterminated section header");
                section = text[(i + 1)..end];
                i = end + 1;
                continue;
            }
            int eq = text.IndexOf('=', i);
            int eol = text.IndexOf('\n', i);
            if (eq < 0 || (eol >= 0 && eol < eq)) throw new FormatException($"expected key=value near '{text[i..(eol < 0 ? text.Length : eol)]}'");
            string key = text[i..eq].Trim();
            i = eq + 1;
            yield return (section, key, Value(text, ref i));
        }
    }

    private static void SkipSpace(string t, ref int i, bool newlines)
    {
        while (i < t.Length && (t[i] == ' ' || t[i] == '\t' || t[i] == '\r' || newlines && t[i] == '\n')) i++;
    }

    private static Variant Value(string t, ref int i)
    {
        SkipSpace(t, ref i, true);
        if (i >= t.Length) throw new FormatException("missing value");
        char c = t[i];
        if (c == '"' || c == '&' && i + 1 < t.Length && t[i + 1] == '"')
        {
            // A StringName literal (&"...") is read back as a plain string here, where Godot's
            // parser gives a StringName.
            if (c == '&') i++;
            var sb = new StringBuilder();
            for (i++; i < t.Length && t[i] != '"'; i++)
            {
                if (t[i] != '\\' || i + 1 >= t.Length) { sb.Append(t[i]); continue; }
                char e = t[++i];
                sb.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => e });
            }
            if (i >= t.Length) throw new FormatException("unterminated string");
            i++;
            return sb.ToString();
        }
        if (c == '[')
        {
            var arr = new Collections.Array();
            i++;
            while (true)
            {
                SkipSpace(t, ref i, true);
                if (i < t.Length && t[i] == ']') { i++; return arr; }
                arr.Add(Value(t, ref i));
                SkipSpace(t, ref i, true);
                if (i < t.Length && t[i] == ',') i++;
                else if (i >= t.Length || t[i] != ']') throw new FormatException("bad array");
            }
        }
        if (c == '{')
        {
            var dict = new Dictionary();
            i++;
            while (true)
            {
                SkipSpace(t, ref i, true);
                if (i < t.Length && t[i] == '}') { i++; return dict; }
                var k = Value(t, ref i);
                SkipSpace(t, ref i, true);
                if (i >= t.Length || t[i] != ':') throw new FormatException("bad dictionary");
                i++;
                dict[k] = Value(t, ref i);
                SkipSpace(t, ref i, true);
                // A missing comma between dictionary entries is accepted here, unlike Godot's
                // parser, which reports an error.
                if (i < t.Length && t[i] == ',') i++;
            }
        }
        int start = i;
        while (i < t.Length && (char.IsLetterOrDigit(t[i]) || t[i] is '_' or '.' or '-' or '+')) i++;
        string word = t[start..i];
        if (word.Length == 0) throw new FormatException($"unexpected '{c}'");
        if (i < t.Length && t[i] == '(') return Construct(word, t, ref i);
        return word switch
        {
            "true" => true,
            "false" => false,
            "null" => default,
            "inf" => double.PositiveInfinity,
            "inf_neg" => double.NegativeInfinity,
            "nan" => double.NaN,
            _ when long.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l) => l,
            _ when double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => throw new FormatException($"unknown value '{word}'"),
        };
    }

    // Color(...), Vector*(...) and Object(Class,"prop":value,...) (the last read as a Dictionary with "__class").
    private static Variant Construct(string name, string t, ref int i)
    {
        i++;
        var args = new List<Variant>();
        var obj = new Dictionary();
        if (name == "Object")
        {
            int comma = t.IndexOfAny(new[] { ',', ')' }, i);
            obj["__class"] = t[i..comma].Trim();
            i = comma;
        }
        while (true)
        {
            SkipSpace(t, ref i, true);
            if (i >= t.Length) throw new FormatException("unterminated constructor");
            if (t[i] == ')') { i++; break; }
            if (t[i] == ',') { i++; continue; }
            var v = Value(t, ref i);
            SkipSpace(t, ref i, true);
            if (name == "Object" && i < t.Length && t[i] == ':') { i++; obj[v] = Value(t, ref i); }
            else args.Add(v);
        }
        float F(int k) => k < args.Count ? args[k].AsSingle() : 0f;
        return name switch
        {
            "Object" => obj,
            "Color" => new Color(F(0), F(1), F(2), args.Count > 3 ? F(3) : 1f),
            "Vector2" => new Vector2(F(0), F(1)),
            "Vector2i" => new Vector2I((int)F(0), (int)F(1)),
            "Vector3" => new Vector3(F(0), F(1), F(2)),
            "Vector4" => new Vector4(F(0), F(1), F(2), F(3)),
            "PackedByteArray" => args.Select(a => (byte)a.AsInt64()).ToArray(),
            "PackedStringArray" => Variant.From(args.Select(a => a.AsString()).ToArray()),
            _ => new Collections.Array(args),
        };
    }

    private static string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);

    internal static string Write(Variant v) => v.Obj switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => Variant.Num(d),
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        StringName s => "&\"" + s + "\"",
        Color c => $"Color({F(c.R)}, {F(c.G)}, {F(c.B)}, {F(c.A)})",
        Vector2 p => $"Vector2({F(p.X)}, {F(p.Y)})",
        Vector2I p => $"Vector2i({p.X}, {p.Y})",
        Vector3 p => $"Vector3({F(p.X)}, {F(p.Y)}, {F(p.Z)})",
        Dictionary d => d.Count == 0 ? "{}" : "{\n" + string.Join(",\n", d.Select(kv => Write(kv.Key) + ": " + Write(kv.Value))) + "\n}",
        Collections.Array a => "[" + string.Join(", ", a.Select(Write)) + "]",
        byte[] b => "PackedByteArray(" + string.Join(", ", b) + ")",
        string[] s => "PackedStringArray(" + string.Join(", ", s.Select(x => Write(x))) + ")",
        _ => "\"" + v + "\"",
    };
}
