/*
 * Checks the settings command, which reads a size name and a value from console input, stores each
 * accepted value at once, and ends with "Invalid input, Program terminated." on a refused answer.
 * The first test then runs cpbag to show the saved sizes set the swept box and its layer name.
 */
using CP_Bag;
using Xunit;
using S = CP_Bag.Properties.Settings;

public class CpBagSettingTests : Harness
{
    [Fact]
    public void SavesEachChosenSizeAtOnce_AndCpBagUsesIt()
    {
        // The lower-case "widthdefault" is still taken as the width setting, and an empty answer
        // follows the last pair.
        string printed = Run(new Commands().cmd_cpbagsetting, "EmptyToteHeight\n250\nwidthdefault\n1234\n\n");

        Assert.Contains("Default Baggage Width is set to : 1234.", printed);
        Assert.Contains("Empty Tote height is set to : 250.", printed);
        // A new Settings instance is used instead of S.Default, so the check reads what was saved.
        S saved = new S();
        Assert.Equal(1234, saved.volume_width);
        Assert.Equal(250, saved.empty_tote_height);

        Insert("CONVEYOR", "CONV", null, CenterLine(0, 0, 2000, 0));
        Insert("CBA-1", "CONV", "SBE", CenterLine(0, 0, 2000, 0));
        Run(new Commands().cmd_cpbag, "ALL\n");
        // The saved width 1234 gives 617 on each side of the line, and the stored height of 0
        // falls back to 800.
        AssertBox(Solids[0], 0, -617, 0, 2000, 617, 800);
        // The SBE block uses the saved empty tote height of 250.
        Assert.Equal(new[] { "CONV_BAG_800", "CONV_BAG_250" }, System.Array.ConvertAll(Solids, s => s.Layer));
    }

    [Theory]
    [InlineData("bogus\nHeightDefault\n0\nWidthDefault\n900\n")]
    [InlineData("HeightDefault\n\nWidthDefault\n900\n")]
    [InlineData("HeightDefault\n")]
    public void RefusedSizeEndsTheCommand_AndKeepsTheStoredValue(string input)
    {
        string printed = Run(new Commands().cmd_cpbagsetting, input);

        // Each row is refused in its own way: an unknown name, an empty value, or input that ends
        // before any value.
        Assert.EndsWith("Invalid input, Program terminated.\n", printed.Replace("\r", ""));
        Assert.Equal(0, S.Default.volume_height);
        // The stored 0 keeps the built-in defaults of 800 high and 1000 wide.
        Assert.Equal(800, BagModel.DefaultHeight);
        Assert.Equal(1000, BagModel.DefaultWidth);
    }
}
