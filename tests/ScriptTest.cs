using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GTA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts in the output folder, beside the sound placeholders, with a fresh world and no
/// settings files, and drives the script with the start command's input lines.
/// </summary>
public abstract class ScriptTest
{
    protected const string GotoBuiltInRing = "goto -1276.907 -1537.861 3.1437";

    protected readonly StringWriter Output = new StringWriter();

    protected ScriptTest()
    {
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        foreach (string file in new[] { "s111", "s81", "s33" })
        {
            File.Delete(file);
        }
        Host.Reset();
        Host.Output = Output;
    }

    protected static Ped Player => Game.Player.Character;

    protected static IEnumerable<Ped> OtherPeds => Host.Objects.OfType<Ped>().Where(ped => ped != Player);

    protected static void Run(params string[] lines)
    {
        foreach (string line in lines)
        {
            Host.Execute(line);
        }
    }

    /// <summary>
    /// At the built-in ring: the fight menu is opened, and its last item starts the fight.
    /// </summary>
    protected static void StartFightFromMenu()
    {
        Run(GotoBuiltInRing, "Context", "FrontendAccept", "wait 300", "FrontendUp", "FrontendAccept");
    }

    protected static int GloveCount(Ped ped) => Host.Objects.OfType<Prop>().Count(prop => prop.IsAttachedTo(ped));

    /// <summary>
    /// A career file with an active run at the given round, round count and health.
    /// </summary>
    protected static void WriteCareer(int reputation, int round, int rounds, int playerHealth, int opponentHealth)
    {
        File.WriteAllText("s33", "[s35]\ns36=" + reputation + "\ns37=True\ns38=False\ns39=0\ns40=s82\ns41=" + round + "\ns42=" + rounds
            + "\ns43=0\ns44=0\ns45=" + playerHealth + "\ns46=" + opponentHealth + "\n");
    }

    protected static string CareerValue(string key) => ScriptSettings.Load("s33").GetValue("s35", key, string.Empty);
}
