/*
 * Tests whole fights: a knockout, a knockout of the player, a decision, a spectator fight with a
 * bet, and a bet the player cannot afford. Fights start from the built-in ring through menu key
 * sequences passed to Run. Afterwards each test checks notifications, money, remaining objects and
 * positions. RoundWinsAtResult sits in place of the output writer to snapshot private round
 * counters at the moment the winner is announced.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using GTA;
using GTA.Math;
using Xunit;

public class FightTests : ScriptTest
{
    [Fact]
    public void AKnockoutPaysAwardsTheRoundsLeftAndReturnsThePlayerToTheMarker()
    {
        SPBoxing script = new SPBoxing();
        // Output is routed through the snapshotting writer before the fight, so the result
        // notification can be caught.
        RoundWinsAtResult result = new RoundWinsAtResult(script);
        Host.Output = result;

        StartFightFromMenu();
        Run("wait 3000", "Attack 140");

        Assert.Contains("notification: s143 500", result.ToString());
        Assert.Contains("notification: s146s88s102", result.ToString());
        // A knockout in the first round awards the remaining rounds to the winner, giving 3-0.
        Assert.Equal("3-0", result.RoundWins);
        Assert.Equal(Host.StartMoney + 500, Game.Player.Money);
        // Only the player is left: the opponent and every glove prop are gone.
        Assert.Equal(new Entity[] { Player }, Host.Objects.OfType<Entity>());
        Assert.Equal(new Vector3(-1276.907f, -1537.861f, 3.1437f), Player.Position);
    }

    [Fact]
    public void APlayerWhoseRoundHealthRunsOutIsKnockedOutButNotKilled()
    {
        // With 1 round health and no invincibility, the player's first hit received ends the
        // fight, yet IsAlive shows the ped survives.
        WriteCareer(0, 1, 1, 1, 750);
        new SPBoxing();

        Run(GotoBuiltInRing, "Context", "FrontendDown 2", "FrontendAccept", "wait 30000");

        Assert.Contains("notification: s146s89s102", Output.ToString());
        Assert.True(Player.IsAlive);
    }

    [Fact]
    public void AOneRoundFightWithoutAKnockoutEndsByDecision()
    {
        new SPBoxing();

        Run(GotoBuiltInRing, "Context", "FrontendAccept", "FrontendDown 2", "FrontendLeft 2", "FrontendDown 2", "FrontendAccept");
        Run("wait 3000", "Attack 50", "wait 70000");

        // A decision pays 100, against 500 for a knockout in the test above.
        Assert.Contains("notification: s142 100", Output.ToString());
        Assert.Contains("notification: s146s88s102", Output.ToString());
        Assert.Equal(Host.StartMoney + 100, Game.Player.Money);
    }

    [Fact]
    public void ABetTakesTheStakeAtTheStartAndAWinPaysTwiceTheStake()
    {
        File.WriteAllText("s81", "[s83]\ns84=alpha,beta\n");
        new SPBoxing();

        Run(GotoBuiltInRing, "Context", "FrontendDown", "FrontendAccept", "wait 300");
        Assert.Contains("  s17 < beta >", Host.Screen);
        PlaceBetOnTheLeftAndStart();
        // The 300 stake is taken as soon as the fight starts.
        Assert.Equal(Host.StartMoney - 300, Game.Player.Money);

        // Setting the right fighter's health to 0 makes the left side win; the 600 payout, twice
        // the stake, nets +300.
        OtherPeds.Single(ped => ped.Model == new Model("beta")).Health = 0;
        Run("wait 30000");

        Assert.Contains("notification: s146s22s102", Output.ToString());
        Assert.Contains("notification: s147 300", Output.ToString());
        Assert.Equal(Host.StartMoney + 300, Game.Player.Money);
    }

    [Fact]
    public void WithTooLittleMoneyTheSpectatorFightDoesNotStart()
    {
        new SPBoxing();
        // 100 is below the 300 stake, so the start must be refused.
        Game.Player.Money = 100;

        Run(GotoBuiltInRing, "Context", "FrontendDown", "FrontendAccept", "wait 300");
        PlaceBetOnTheLeftAndStart();
        Run("wait 20");

        // No money is taken, an s160 text is shown and the menu stays open.
        Assert.Equal(100, Game.Player.Money);
        Assert.Contains("text: s160", Host.Screen);
        Assert.Contains("menu s15 / s15", Host.Screen);
    }

    private static void PlaceBetOnTheLeftAndStart()
    {
        // Key presses that pick the left side and a 300 stake before accepting; the stake amount
        // is borne out by the betting test.
        Run("FrontendDown 6", "FrontendRight", "FrontendDown", "FrontendRight 3", "FrontendDown 2", "FrontendAccept");
    }

    /// <summary>
    /// The round wins are cleared once the fight is over, so they are read when the winner is
    /// notified.
    /// </summary>
    private sealed class RoundWinsAtResult : StringWriter
    {
        private readonly SPBoxing script;

        public RoundWinsAtResult(SPBoxing script)
        {
            this.script = script;
        }

        public string RoundWins { get; private set; }

        public override void WriteLine(string value)
        {
            // Read before the line is passed on, so the counters reflect the state at the
            // notification.
            if (value.StartsWith("notification: s146"))
            {
                RoundWins = Field("leftRoundWins") + "-" + Field("rightRoundWins");
            }
            base.WriteLine(value);
        }

        /// <summary>
        /// Reads private instance fields by reflection; a renamed field makes GetField return null
        /// and the call throw.
        /// </summary>
        private object Field(string name) => typeof(SPBoxing).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(script);
    }
}
