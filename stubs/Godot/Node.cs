// Part of the Godot engine stand-in for CyvaNia (not the real engine).
using System.Text.RegularExpressions;

namespace Godot;

/// <summary>A node of the scene tree: children, names, groups, paths, lifecycle callbacks.</summary>
public partial class Node : GodotObject
{
    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
    public enum InternalMode { Disabled, Front, Back }

    internal static int Serial;
    private readonly List<Node> _children = new();
    private readonly HashSet<string> _groups = new();
    private Node? _parent;
    private StringName _name = new("");
    private bool _ready, _process = true, _queued;
    internal SceneTree? _tree;
    internal bool _placeholder;

    public StringName Name
    {
        get => _name;
        set
        {
            _name = value ?? "";
            if (_parent != null) _name = _parent.UniqueName(this, _name);
        }
    }

    public Node? Owner { get; set; }

    public ProcessModeEnum ProcessMode { get; set; }

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _ExitTree() { }

    /// <summary>Stand-in hook: called once per frame for every processing node in the tree, after <see cref="_Process"/>.
    /// Engine classes override it to finish playback (audio/animation) and the like.</summary>
    internal virtual void _StandInFrame(double delta) { }

    private string UniqueName(Node child, string name)
    {
        if (name.Length == 0) name = $"@{child.GetType().Name}@{++Serial}";
        if (!_children.Any(c => c != child && c._name == name)) return name;
        var m = Regex.Match(name, @"^(.*?)(\d+)$");
        string stem = m.Success ? m.Groups[1].Value : name;
        long n = m.Success ? long.Parse(m.Groups[2].Value) : 1;
        string candidate;
        do candidate = stem + ++n; while (_children.Any(c => c != child && c._name == candidate));
        return candidate;
    }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent != null)
        {
            GD.PrintErr($"ERROR: Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        if (forceReadableName && node._name.IsEmpty) node._name = node.GetType().Name;
        node._name = UniqueName(node, node._name);
        node._parent = this;
        _children.Add(node);
        if (_tree != null) node.Enter(_tree);
    }

    public void RemoveChild(Node node)
    {
        if (!_children.Remove(node)) return;
        node._parent = null;
        if (node._tree != null) node.Exit();
    }

    private void Enter(SceneTree tree)
    {
        EnterTree(tree);
        PropagateReady();
    }

    private void EnterTree(SceneTree tree)
    {
        _tree = tree;
        foreach (var c in _children.ToList()) if (c._parent == this) c.EnterTree(tree);
    }

    private void PropagateReady()
    {
        foreach (var c in _children.ToList()) if (c._parent == this && c._tree != null) c.PropagateReady();
        if (_ready || _tree == null) return;
        _ready = true;
        SceneTree.Guard(_Ready);
    }

    private void Exit()
    {
        foreach (var c in _children.ToList()) c.Exit();
        // Children leave first; the node itself is still inside the tree for its own _ExitTree.
        SceneTree.Guard(_ExitTree);
        if (_tree?.CurrentScene == this) _tree.CurrentScene = null;
        _tree = null;
    }

    internal void EnterAsRoot(SceneTree tree) => Enter(tree);

    public bool IsInsideTree() => _tree != null;


    public SceneTree GetTree() => _tree ?? SceneTree.Current ?? throw new InvalidOperationException("Node is not inside a SceneTree.");

    public Viewport GetViewport()
    {
        for (Node? n = _parent; n != null; n = n._parent) if (n is Viewport v) return v;
        return GetTree().Root;
    }

    public Window GetWindow()
    {
        for (Node? n = _parent; n != null; n = n._parent) if (n is Window w) return w;
        return GetTree().Root;
    }

    public Tween CreateTween() => GetTree().AddTween(new Tween(this));

    public double GetProcessDeltaTime() => SceneTree.Delta;

    public void SetProcess(bool enable) => _process = enable;

    /// <summary>
    /// Pause is not modeled here. The first ancestor whose mode is not Inherit decides, and every
    /// mode but Disabled counts as processing. Godot instead weighs Pausable and WhenPaused against
    /// the tree's paused state.
    /// </summary>
    internal bool CanProcess()
    {
        for (Node? n = this; n != null; n = n._parent)
        {
            if (n.ProcessMode == ProcessModeEnum.Disabled) return false;
            if (n.ProcessMode != ProcessModeEnum.Inherit) return true;
        }
        return true;
    }

    public Node? GetParent() => _parent;
    public T GetParent<T>() where T : class => (T)(object)_parent!;

    public int GetChildCount(bool includeInternal = false) => _children.Count;

    /// <summary>
    /// An index outside the list throws ArgumentOutOfRangeException here, where Godot's GetChild
    /// reports an error and returns null. includeInternal is ignored, and AddChild never marks a
    /// child as internal.
    /// </summary>
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;

    public void MoveChild(Node child, int toIndex)
    {
        _children.Remove(child);
        _children.Insert(toIndex < 0 ? _children.Count + 1 + toIndex : Math.Min(toIndex, _children.Count), child);
    }

    public NodePath GetPath()
    {
        var parts = new List<string>();
        for (Node? n = this; n != null; n = n._parent) parts.Add(n._name);
        parts.Reverse();
        return "/" + string.Join("/", parts);
    }

    /// <summary>
    /// The persistent flag is ignored here; Godot uses it to save the group with the scene.
    /// </summary>
    public void AddToGroup(StringName group, bool persistent = false) => _groups.Add(group);
    public bool IsInGroup(StringName group) => _groups.Contains(group);

    public Node GetNode(NodePath path) => GetNode<Node>(path);

    /// <summary>The node at a relative path; a node the missing scene would have held is created as a blank <typeparamref name="T"/>
    /// (ancestors on the way too; a blank ancestor takes the type a later typed lookup asks for).</summary>
    public T GetNode<T>(NodePath path) where T : class
    {
        var found = Resolve(path, typeof(T));
        if (found is T t) return t;
        if (found != null && found._placeholder && typeof(T).IsSubclassOf(found.GetType()))
            return (T)(object)found.Upgrade(typeof(T));
        if (found != null) throw new InvalidCastException($"Node '{path}' is a {found.GetType().Name}, not a {typeof(T).Name}.");
        throw new InvalidOperationException($"Node not found: '{path}' (relative to '{GetPath()}').");
    }

    public Node? GetNodeOrNull(NodePath path) => Resolve(path, null);

    public T? GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path, null) as T;

    private Node? Resolve(string path, Type? create)
    {
        Node? n = this;
        if (path.StartsWith('/'))
        {
            n = _tree?.Root;
            path = path.TrimStart('/');
            if (path.StartsWith("root")) path = path[4..].TrimStart('/');
            create = null;
        }
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length && n != null; i++)
        {
            string p = parts[i];
            if (p == ".") continue;
            if (p == "..") { n = n._parent; continue; }
            var next = n._children.FirstOrDefault(c => c._name == p);
            if (next == null && create != null)
            {
                next = Blank(i == parts.Length - 1 ? create : typeof(Node));
                next._placeholder = true;
                next._name = p;
                next.Owner = n.Owner ?? n;
                n.AddChild(next);
            }
            n = next;
        }
        return n;
    }

    internal static Node Blank(Type t)
    {
        if (t.IsAbstract || t.IsInterface)
            t = typeof(Control).IsAssignableTo(t) ? typeof(Control) : typeof(Node3D).IsAssignableTo(t) ? typeof(Node3D) : typeof(Node);
        return (Node)Activator.CreateInstance(t)!;
    }

    private Node Upgrade(Type t)
    {
        var n = Blank(t);
        n._placeholder = true;
        n.Owner = Owner;
        int idx = GetIndex();
        var parent = _parent!;
        foreach (var c in _children.ToList()) { RemoveChild(c); n.AddChild(c); }
        parent.RemoveChild(this);
        n._name = _name;
        parent.AddChild(n);
        parent.MoveChild(n, idx);
        return n;
    }

    /// <summary>Descendants whose name matches the glob and whose class is <paramref name="type"/> or derives from it.</summary>
    public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var rx = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        var result = new Collections.Array<Node>();
        void Walk(Node n)
        {
            foreach (var c in n._children.ToList())
            {
                if ((!owned || c.Owner != null) && rx.IsMatch(c._name) && (type.Length == 0 || IsClass(c, type))) result.Add(c);
                if (recursive) Walk(c);
            }
        }
        Walk(this);
        return result;
    }

    private static bool IsClass(object o, string type)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
            if (t.Name == type || t == typeof(GodotObject) && type == "Object") return true;
        return false;
    }

    public string GetClass()
    {
        var t = GetType();
        while (t.Assembly != typeof(Node).Assembly) t = t.BaseType!;
        return t.Name;
    }

    public void QueueFree()
    {
        if (_queued || _freed) return;
        _queued = true;
        SceneTree.Deferred.Enqueue(FreeNow);
    }

    internal override void FreeNow()
    {
        if (_freed) return;
        _parent?.RemoveChild(this);
        foreach (var c in _children.ToList()) c.FreeNow();
        base.FreeNow();
    }

    /// <summary>Visits the subtree in tree order (pre-order).</summary>
    internal void Walk(List<Node> into)
    {
        into.Add(this);
        foreach (var c in _children) c.Walk(into);
    }

    internal bool ProcessEnabled => _process;
}
