// Part of the Godot engine stand-in for CyvaNia (not the real engine): the engine's executable.
using CyvaNia;
using Godot;

namespace GodotHost;

/// <summary>
/// Runs the project: <c>GodotHost [--headless] [--quit-after N] [-- user args]</c>. Without --headless, standard input
/// drives the text display, one action per line (see <see cref="StandInLoop.Help"/>); at the end of input it quits with 0.
/// </summary>
public static class Host
{
    /// <summary>What the missing .tscn files would give: each scene's root (and the children the code expects).</summary>
    public static readonly IReadOnlyDictionary<string, Func<Node>> Scenes = new Dictionary<string, Func<Node>>
    {
        ["res://menu.tscn"] = () =>
        {
            var menu = new Menu { Name = "Menu" };
            // The overlay panels start closed.
            foreach (var panel in new[] { "Options", "Controls", "Replays", "Profile" })
                menu.AddChild(new PanelContainer { Name = panel, Visible = false });
            // The ranges the scene gives the sliders whose values the code sets (volumes 0–1, livery scale 0.25–4).
            foreach (var (path, min, max) in new[] { ("Options/Rows/Scroll/List/VolumeRow/Volume", 0, 1), ("Options/Rows/Scroll/List/SfxRow/Sfx", 0, 1),
                ("Options/Rows/Scroll/List/MusicRow/Music", 0, 1), ("Profile/Rows/ScaleRow/Scale", 0.25, 4) })
            {
                var slider = menu.GetNode<HSlider>(path);
                (slider.MinValue, slider.MaxValue, slider.Step) = (min, max, 0.01);
            }
            return menu;
        },
        ["res://main.tscn"] = () =>
        {
            var host = new SimHost { Name = "Main" };
            // The sea's surface shader: SimHost casts its material to a ShaderMaterial.
            host.AddChild(new MeshInstance3D { Name = "Sea", MaterialOverride = new ShaderMaterial() });
            host.AddChild(new CyvaNia.Console { Name = "Console" });
            host.AddChild(new DebugCapture { Name = "DebugCapture" });
            host.AddChild(new FeedbackCapture { Name = "FeedbackCapture" });
            // The mission-over panel starts hidden; its hint names the single-player keys (SimHost sets it in a session).
            var layout = new VBoxContainer { Name = "Layout" };
            layout.AddChild(new Label { Name = "Result" });
            layout.AddChild(new Label { Name = "Hint", Text = "ENTER play again   ·   ESC leave" });
            var panel = new Control { Name = "Panel", Visible = false };
            panel.AddChild(layout);
            var over = new CanvasLayer { Name = "MissionOver" };
            over.AddChild(panel);
            host.AddChild(over);
            return host;
        },
        ["res://editor.tscn"] = () =>
        {
            var editor = new EditorHost { Name = "Editor" };
            // The overview camera looks straight down from 2000 m, north up the screen.
            editor.AddChild(new Camera3D { Name = "Camera", Position = new Vector3(0, 2000, 0), RotationDegrees = new Vector3(-90, 0, 0) });
            // The ranges the scene gives its inspector and sea-state boxes.
            editor.GetNode<HSlider>("Ui/Inspector/Rows/Heading").MaxValue = 360;
            var radius = editor.GetNode<SpinBox>("Ui/Inspector/Rows/RadiusBox");
            (radius.MinValue, radius.MaxValue) = (10, 5000);
            var height = editor.GetNode<SpinBox>("Ui/Inspector/Rows/HeightMBox");
            (height.MinValue, height.MaxValue) = (-100, 1000);
            var sea = editor.GetNode<SpinBox>("Ui/TopBar/SeaState");
            (sea.MinValue, sea.MaxValue, sea.Step) = (0.1, 3, 0.1);
            return editor;
        },
        ["res://netdriver.tscn"] = () => new NetDriver { Name = "NetDriver" },
        ["res://turntable.tscn"] = () => new Turntable { Name = "Turntable" },
        ["res://lobby.tscn"] = () => new Control { Name = "Lobby" },
    };

    public static int Run(string[] args, TextReader input, TextWriter output) => StandInLoop.Run(Scenes, args, input, output);

    // Environment.Exit ends the process even while background threads (net sessions) are still running.
    public static void Main(string[] args) => System.Environment.Exit(Run(args, System.Console.In, System.Console.Out));
}
