using Godot;

namespace CyvaNia;

/// <summary>
/// Resolves <c>{action}</c> tokens in hint/button text to the live InputMap keys, so the game
/// never displays a key the player has rebound — or a default that was never bound in this
/// session. HUD, hints and tests all call <see cref="Resolve"/> rather than hardcoding letters.
///
/// A GDScript node's <c>text</c> is a plain string, so a HUD label can't resolve tokens at draw
/// time. <c>resolve_text()</c> on the autoload is the scripted path; this is for C# callers.
/// </summary>
[GlobalClass]
[ScriptPath("res://BindingText.cs")]
public partial class BindingText : RefCounted
{
	/// <summary>Replace each <c>{action}</c> with the current key name for that action.</summary>
	public string Resolve(string text)
	{
		// Instance wrapper over the static KeyBindings, so GlobalClass can expose it to GDScript.
		return KeyBindings.Resolve(text);
	}

	/// <summary>The current key name for one action — for the few labels that need just the key.</summary>
	public string KeyFor(string action)
	{
		// Same lookup, for a single action name instead of a tokenised string.
		return KeyBindings.DisplayKey(action);
	}
}
