/*
 * Tests ring loading from the ring settings file: each parsed ring gets a marker and a blip, and a
 * fight uses the chosen ring's corners, while sections with malformed values are skipped.
 */
using System.IO;
using System.Linq;
using GTA;
using GTA.Math;
using Xunit;

public class RingTests : ScriptTest
{
    [Fact]
    public void EachRingHasAMarkerAndABlipAndAFightUsesTheChosenRingsCorners()
    {
        File.WriteAllText("s111", "[s114 1]\ns115=0,0,0\ns116=1,0,0,90\ns117=3,0,0,270\n"
            + "[s114 2]\ns115=100,0,0\ns116=101,5,0,45\ns117=103,5,0,225\n");
        new SPBoxing();

        // Standing at the second ring, both rings still have a marker and a blip.
        Run("goto 100 0 0", "wait 20");
        Assert.Equal(2, Host.Screen.Count(line => line.StartsWith("marker")));
        Assert.Equal(2, Host.Objects.OfType<Blip>().Count());

        Run("Context");
        Assert.Contains("menu s6", Host.Screen);

        Run("FrontendAccept", "wait 300", "FrontendUp", "FrontendAccept");
        // Heading 225 is the second ring's opponent corner.
        Assert.Equal(225f, OtherPeds.Single().Heading);
        Assert.Equal(new Vector3(102f, 5f, 0f), Player.Position);
    }

    [Fact]
    public void RingEntriesThatDoNotParseAreSkipped()
    {
        // Ring 1's centre has two numbers and ring 2's has an x, so only ring 3 remains, without
        // corner entries.
        File.WriteAllText("s111", "[s114 1]\ns115=1,2\ns116=1,0,0,90\ns117=3,0,0,270\n"
            + "[s114 2]\ns115=100,x,0\n[s114 3]\ns115=200,0,0\n");
        new SPBoxing();

        Run("wait 20");

        Assert.Equal(new[] { "marker VerticalCylinder at 200, 0, 0" }, Host.Screen.Where(line => line.StartsWith("marker")));
    }
}
