/*
 * Holds a fixed table of input action identifiers grouped under five headings, each identifier
 * paired with the label shown to the player. The table is read through Groups in display order,
 * and nothing here binds keys or reads input.
 */
namespace CyvaNia;

/// <summary>
/// The input actions, grouped under display headings, each with the
/// label shown to the player.
/// </summary>
public static class KeyBindingTable
{
	/// <summary>
	/// Pairs an action identifier with its player-facing label; for example "helm_port" is shown as
	/// "Rudder port".
	/// </summary>
	public sealed record ActionDef(string Action, string Label);
	/// <summary>
	/// Array order sets display order within a heading. Record equality compares the Actions array
	/// by reference, not by its contents.
	/// </summary>
	public sealed record ActionGroup(string Heading, ActionDef[] Actions);

	/// <summary>The action groups in display order.</summary>
	public static readonly ActionGroup[] Groups =
	{
		new("HELM", new ActionDef[]
		{
			new("helm_port", "Rudder port"),
			new("helm_starboard", "Rudder starboard"),
			new("rudder_amidships", "Rudder amidships"),
			new("helm_mode_cycle", "Cycle helm mode (course/rudder)"),
			new("telegraph_up", "Telegraph ahead"),
			new("telegraph_down", "Telegraph astern"),
		}),
		new("DEPTH", new ActionDef[]
		{
			new("depth_surface", "Surface"),
			new("depth_periscope", "Periscope depth"),
			new("depth_dive", "Dive"),
		}),
		new("WEAPONS", new ActionDef[]
		{
			new("fire_torpedo", "Fire torpedo"),
			new("gun_fire", "Fire deck gun"),
			new("gun_mode_cycle", "Cycle gun mount / mode"),
			new("dc_drop", "Drop depth charge"),
			new("dc_throw", "Throw depth charge"),
		}),
		new("VIEW", new ActionDef[]
		{
			new("sight_toggle", "Toggle periscope / sight"),
			new("camera_snap", "Snap camera"),
		}),
		new("SYSTEM", new ActionDef[]
		{
			new("time_scale_cycle", "Cycle time scale"),
			new("toggle_help", "Toggle controls help"),
			new("feedback_capture", "Capture feedback"),
			new("return_to_menu", "Return to menu"),
			new("console_toggle", "Toggle console (~ or `)"),
		}),
	};
}
