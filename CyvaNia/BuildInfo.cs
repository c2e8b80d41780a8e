using System;
using System.IO;

namespace CyvaNia;

/// <summary>Reads data/version.txt written by the build scripts (git short sha).</summary>
public static class BuildInfo
{
	private static string _version;

	/// <summary>
	/// Loaded once; the "dev" fallback is cached too, so a file written later is ignored.
	/// </summary>
	public static string Version => _version ??= Load();

	private static string Load()
	{
		string path = GamePaths.DataPath("version.txt");
		try
		{
			if (File.Exists(path))
			{
				string text = File.ReadAllText(path).Trim();
				if (text.Length > 0)
				{
					return text;
				}
			}
		}
		catch (IOException)
		{
		}
		// Missing, blank or unreadable file.
		return "dev";
	}
}
