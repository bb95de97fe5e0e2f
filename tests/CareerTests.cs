/*
 * Tests the career mode of SPBoxing. Each test can seed the career file, either through
 * WriteCareer or by writing it directly, then constructs the script and replays input lines with
 * Run. It then checks money, notifications, screen text and the saved career values read back
 * through CareerValue. Keys such as s36 (reputation), s41 and s42 (round and round count) and s45
 * and s46 (player and opponent health) follow the layout WriteCareer writes.
 */
using System.IO;
using GTA;
using Xunit;

public class CareerTests : ScriptTest
{
    /// <summary>
    /// The menu path to the career item: two rows down from the first item, then FrontendAccept in
    /// each test.
    /// </summary>
    private const string CareerItem = "FrontendDown 2";

    [Fact]
    public void ACareerWinIsPaidAndSavedAndALaterScriptContinuesTheRunUntilALossResetsIt()
    {
        new SPBoxing();

        // With no career file, reputation starts at 0, so one win is expected to pay 1000 and
        // leave s36 at 50.
        Run(GotoBuiltInRing, "Context", CareerItem, "FrontendAccept", "wait 3000", "Attack 200");
        Assert.Equal(Host.StartMoney + 1000, Game.Player.Money);
        Assert.Equal("50", CareerValue("s36"));
        Assert.Equal("True", CareerValue("s37"));
        Assert.Equal("1", CareerValue("s39"));

        // Reset replaces the host state, so Output is attached again before a second script reads
        // the career file the first one saved.
        Host.Reset();
        Host.Output = Output;
        new SPBoxing();
        Run(GotoBuiltInRing, "Context");
        Assert.Contains("  s28", Host.Screen);

        // With no attacks over 400000 ms the run ends in a loss, which clears s37 and s39 but
        // leaves the earned reputation of 50.
        Run(CareerItem, "FrontendAccept", "wait 400000");
        Assert.Contains("notification: s146s89s102", Output.ToString());
        Assert.Equal("False", CareerValue("s37"));
        Assert.Equal("0", CareerValue("s39"));
        Assert.Equal("50", CareerValue("s36"));
    }

    [Fact]
    public void AWinThatReachesTheNextRankIsPaidAtThatRank()
    {
        // Reputation 250 plus the 50 for a win gives 300, the next rank threshold, so the expected
        // pay is 5000 rather than the 1000 paid at 0.
        File.WriteAllText("s33", "[s35]\ns36=250\n");
        new SPBoxing();

        Run(GotoBuiltInRing, "Context", CareerItem, "FrontendAccept", "wait 3000", "Attack 200");

        Assert.Equal("300", CareerValue("s36"));
        Assert.Equal(Host.StartMoney + 5000, Game.Player.Money);
    }

    /// <summary>
    /// A resumed one-round fight in which the player cannot be hurt: the round goes to the side that
    /// lost less in it, and with no round won the decision goes to the side that lost less health
    /// from its maximum (500 for the player, 750 for a rank 0 career opponent).
    /// </summary>
    [Theory]
    [InlineData(100, 700, 5, "notification: s146s88s102")]
    [InlineData(100, 700, 0, "notification: s146s89s102")]
    [InlineData(500, 100, 0, "notification: s146s88s102")]
    [InlineData(500, 750, 0, "notification: s144")]
    public void TheDecisionGoesByRoundsThenByHealthLost(int playerHealth, int opponentHealth, int punches, string result)
    {
        WriteCareer(0, 1, 1, playerHealth, opponentHealth);
        new SPBoxing();
        Player.IsInvincible = true;

        // Traced cases: at 100/700 with 5 punches the player loses nothing and wins the round;
        // with 0 punches the player lost 400 of 500 against the opponent's 50 of 750 and loses; at
        // 500/100 the player lost 0 against 650 and wins; at 500/750 neither side lost anything,
        // giving s144.
        Run(GotoBuiltInRing, "Context", CareerItem, "FrontendAccept", "wait 3000", "Attack " + punches, "wait 70000");

        Assert.Contains(result, Output.ToString());
    }

    [Fact]
    public void FightersRecoverSixtyHealthBetweenRoundsUpToTheirMaximum()
    {
        // Round 1 of 2, so one round end is reached: the player goes from 100 to 160, and the
        // opponent's 730 plus 60 is capped at 750.
        WriteCareer(0, 1, 2, 100, 730);
        new SPBoxing();
        Player.IsInvincible = true;

        Run(GotoBuiltInRing, "Context", CareerItem, "FrontendAccept", "wait 70000");

        Assert.Equal("160", CareerValue("s45"));
        Assert.Equal("750", CareerValue("s46"));
    }

    [Fact]
    public void CareerFileValuesAreClampedToAtLeastOne()
    {
        // A round of 0 and health of 0 and -5 are raised to 1; the round shows as 1, and no result
        // is notified within 3000 ms.
        WriteCareer(0, 0, 2, 0, -5);
        new SPBoxing();
        Player.IsInvincible = true;

        Run(GotoBuiltInRing, "Context", CareerItem, "FrontendAccept", "wait 3000");

        Assert.Contains("text: s125 1", Host.Screen);
        Assert.DoesNotContain("notification", Output.ToString());
    }
}
