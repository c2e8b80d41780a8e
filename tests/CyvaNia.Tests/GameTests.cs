/*
 * Drives whole game runs through Game.Run, which takes command-line arguments, a newline-separated
 * input script and optional environment pairs, and returns the exit code, the captured output and
 * a user folder; each test checks that output for menu labels, boot lines or tick lines.
 */
namespace CyvaNia.Tests;

[Collection("Game")]
public class GameTests
{
    [Fact]
    public void Menu_opens_with_the_mission_list_the_tip_and_the_build_stamp_and_Quit_ends_the_game()
    {
        var (code, output, _) = Game.Run([], "text\npress Layout/Quit\ntext\n");

        Assert.Equal(0, code);
        Assert.Contains("[Label]: TRAINING", output);
        Assert.Contains("[Button]: Convoy Attack", output);
        Assert.Contains("[Button]: Wolfpack", output);
        Assert.Contains("Tip [Label]: TIP — ", output);
        Assert.Contains("[Label]: dev", output);
        // Quit ended the loop before the second listing.
        Assert.Single(output.Split('\n'), l => l == "--");
    }

    [Fact]
    public void Headless_start_boots_the_default_mission_and_the_simulation_ticks()
    {
        // The console script asks for a hash at tick 90, inside the 200 frames that --quit-after
        // allows, so the tick line proves the simulation advanced.
        var (code, output, _) = Game.Run(["--headless", "--quit-after", "200", "--fixed-fps", "60"], "",
            ("CYVANIA_CONSOLE_SCRIPT", Game.Script("@90 hash\n")));

        Assert.Equal(0, code);
        Assert.Contains("boot OK — mission 'Convoy Attack' with 4 vessels", output);
        Assert.Contains("hash → tick 90", output);
    }
}
