using Godot;

namespace CyvaNia;

/// <summary>
/// Script-facing getters for the helm preferences.
/// </summary>
[GlobalClass]
public partial class HelmSettings : RefCounted
{
    /// <summary>
    /// Read from Settings on every call, so scripts see changes without re-creating this object.
    /// </summary>
    public bool AutoCenter() => Settings.HelmAutoCenter;

    public bool Mouse() => Settings.HelmMouse;
}
