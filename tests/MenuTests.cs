/*
 * Tests the ring menu: the opponent preview ped and its crossfade, cleaning of the ped list from
 * the settings file, glove props, and the rank notification. Each test constructs the script at
 * the built-in ring, opens the menu with Context and checks screen lines, output or host objects.
 */
using System.IO;
using System.Linq;
using GTA;
using Xunit;

public class MenuTests : ScriptTest
{
    [Fact]
    public void TheFightMenuPreviewsTheSelectedOpponentAtTheRightCorner()
    {
        File.WriteAllText("s81", "[s83]\ns84=alpha,beta\n");
        new SPBoxing();

        // The preview appears only after a 300 ms wait, at the opponent's corner position and
        // heading.
        Run(GotoBuiltInRing, "Context", "FrontendAccept", "wait 300");
        Ped preview = OtherPeds.Single();
        Assert.Equal(new Model("alpha"), preview.Model);
        Assert.Equal(-1272.9108f, preview.Position.X);
        Assert.Equal(-1533.9976f, preview.Position.Y);
        Assert.Equal(26.2116f, preview.Heading);

        // After the crossfade only the new ped exists, and the old one is deleted.
        Run("FrontendRight", "wait 300");
        Assert.Equal(new Model("beta"), OtherPeds.Single().Model);
        Assert.False(preview.Exists());

        // Scrolling again or closing the menu while the crossfade runs leaves no ped behind.
        Run("FrontendLeft", "wait 50", "FrontendRight", "wait 300");
        Assert.Equal(new Model("beta"), OtherPeds.Single().Model);
        Run("FrontendLeft", "wait 50", "FrontendCancel", "wait 20");
        Assert.Empty(OtherPeds);
        Assert.Contains("menu s6", Host.Screen);
    }

    [Theory]
    [InlineData("Alpha, alpha;;beta\n  gamma \n s49x, xs50x,BETA", new[] { "Alpha", "beta", "gamma" })]
    [InlineData("s49a, ,;", new[] { "s0", "s3", "s85", "s86", "s87" })]
    public void ThePedListIsCleanedOrFallsBackToTheBuiltInModels(string models, string[] expected)
    {
        // First case: entries are split on commas, semicolons and newlines and trimmed; repeats
        // are dropped regardless of case, and s49x and xs50x are dropped. Second case: nothing
        // usable remains, so the five built-in models are used.
        File.WriteAllText("s81", "[s83]\ns84=" + models + "\n");
        new SPBoxing();

        Run(GotoBuiltInRing, "Context", "FrontendAccept");

        foreach (string model in expected)
        {
            Assert.Contains("> s8 < " + model + " >", Host.Screen);
            Run("FrontendRight");
        }
        // FrontendRight past the last model wraps round to the first.
        Assert.Contains("> s8 < " + expected[0] + " >", Host.Screen);
    }

    [Fact]
    public void GlovesGoOnEachFighterAndTheOtherModeRemovesThem()
    {
        new SPBoxing();

        Run(GotoBuiltInRing, "Context", "FrontendAccept", "wait 300");
        Ped preview = OtherPeds.Single();
        Assert.Equal(2, GloveCount(preview));

        // Switching to the other mode removes every prop, including the preview's gloves.
        Run("FrontendDown 3", "FrontendRight");
        Assert.Empty(Host.Objects.OfType<Prop>());

        Run("FrontendRight", "FrontendDown", "FrontendAccept");
        Assert.Equal(2, GloveCount(Player));
        Assert.Equal(2, GloveCount(preview));
        // Player and preview each wear two gloves, four props in all.
        Assert.Equal(4, Host.Objects.OfType<Prop>().Count());
    }

    [Theory]
    [InlineData(299, "s155")]
    [InlineData(300, "s156")]
    [InlineData(750, "s157")]
    [InlineData(1500, "s158")]
    [InlineData(3000, "s159")]
    public void TheRankItemNotifiesTheReputationAndTheRanksTitle(int reputation, string title)
    {
        // Titles change at reputation 300, 750, 1500 and 3000.
        File.WriteAllText("s33", "[s35]\ns36=" + reputation + "\n");
        new SPBoxing();

        Run(GotoBuiltInRing, "Context", "FrontendUp", "FrontendAccept");

        Assert.Contains("notification: s164 " + reputation + "s165" + title, Output.ToString());
    }
}
