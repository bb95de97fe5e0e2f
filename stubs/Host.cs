// Stand-in of GTA V with the ScriptHookVDotNet runtime. It is no game: a simulated clock, a list of
// world objects, a screen of text lines and a loop that ticks the loaded scripts. Started with the
// path of a script DLL, it creates every Script class in it, then reads input lines (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GTA.Math;

namespace GTA
{
    public static class Host
    {
        public const int FrameMs = 10;
        public const int StartMoney = 5000;
        public const int PunchDamage = 10;
        private const int Seed = 1;

        public static readonly List<Script> Scripts = new List<Script>();
        public static readonly List<PoolObject> Objects = new List<PoolObject>();
        public static readonly List<string> Screen = new List<string>();
        public static TextWriter Output = Console.Out;

        internal static readonly HashSet<int> LoadedModels = new HashSet<int>();
        internal static readonly Dictionary<string, int> TimedTexts = new Dictionary<string, int>();
        internal static int GameTime;
        internal static Player Player;
        internal static bool FadedOut;
        internal static Camera RenderingCamera;
        internal static Control? Pressed;
        private static Control? pending;
        private static Random random;
        private static int lastHandle;
        private static string printed;

        static Host()
        {
            Reset();
        }

        /// <summary>
        /// The world starts afresh: no scripts or objects, the clock at 0 and a new player.
        /// </summary>
        public static void Reset()
        {
            Scripts.Clear();
            Objects.Clear();
            Screen.Clear();
            LoadedModels.Clear();
            TimedTexts.Clear();
            GameTime = 0;
            FadedOut = false;
            RenderingCamera = null;
            Pressed = null;
            pending = null;
            printed = null;
            random = new Random(Seed);
            Player = new Player(new Ped(new Model("player"), Vector3.Zero), StartMoney);
        }

        internal static int NextHandle() => ++lastHandle;

        internal static void Draw(string line) => Screen.Add(line);

        /// <summary>
        /// One frame: the clock moves on, the world acts, and every script that is not inside its
        /// own tick (waiting) is ticked.
        /// </summary>
        public static void RunFrame()
        {
            Pressed = pending;
            pending = null;
            GameTime += FrameMs;
            Screen.Clear();
            StepWorld();
            foreach (Script script in Scripts.ToArray())
            {
                script.RaiseTick();
            }
            foreach (KeyValuePair<string, int> text in TimedTexts.ToArray())
            {
                if (GameTime < text.Value)
                {
                    Draw(text.Key);
                }
                else
                {
                    TimedTexts.Remove(text.Key);
                }
            }
        }

        private static void StepWorld()
        {
            foreach (Ped ped in Objects.OfType<Ped>().ToArray())
            {
                Ped target = ped.FightTarget;
                if (target == null || !ped.IsAlive || !target.Exists() || !target.IsAlive || GameTime < ped.NextPunch)
                {
                    continue;
                }
                ped.NextPunch = GameTime + 1000;
                if (random.Next(2) == 0)
                {
                    Punch(target);
                }
            }
            Ped player = Player.Character;
            if (Pressed == Control.Attack && player.IsAlive)
            {
                Ped nearest = Objects.OfType<Ped>().Where(ped => ped != player && ped.IsAlive)
                    .OrderBy(ped => ped.Position.DistanceTo(player.Position)).FirstOrDefault();
                if (nearest != null)
                {
                    Punch(nearest);
                }
            }
        }

        private static void Punch(Ped target)
        {
            if (!target.IsInvincible)
            {
                target.Health -= PunchDamage;
            }
        }

        /// <summary>
        /// One input line: a control name with an optional count of frames to press it in,
        /// "wait MS" or "goto X Y Z". Then the screen is printed where it changed.
        /// </summary>
        public static void Execute(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Control control;
            if (words.Length == 0)
            {
                return;
            }
            if (words[0] == "wait" && words.Length == 2)
            {
                Script.Wait(int.Parse(words[1], CultureInfo.InvariantCulture));
            }
            else if (words[0] == "goto" && words.Length == 4)
            {
                float[] xyz = words.Skip(1).Select(word => float.Parse(word, CultureInfo.InvariantCulture)).ToArray();
                Player.Character.Position = new Vector3(xyz[0], xyz[1], xyz[2]);
            }
            else if (char.IsLetter(words[0][0]) && Enum.TryParse(words[0], true, out control) && words.Length <= 2)
            {
                int count = words.Length == 2 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 1;
                for (int frame = 0; frame < count; frame++)
                {
                    pending = control;
                    RunFrame();
                }
            }
            else
            {
                Output.WriteLine("unknown line: " + line);
                return;
            }
            string shown = Screen.Count == 0 ? "  (nothing)" : string.Join(Environment.NewLine, Screen.Distinct().Select(text => "  " + text));
            if (shown != printed)
            {
                printed = shown;
                Output.WriteLine("screen:");
                Output.WriteLine(shown);
            }
        }

        /// <summary>
        /// This creates every Script class in the DLL, as the runtime does when it loads a script.
        /// </summary>
        public static void Load(string path)
        {
            foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(path)).GetTypes())
            {
                if (type.IsSubclassOf(typeof(Script)) && !type.IsAbstract)
                {
                    Activator.CreateInstance(type);
                }
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono ScriptHookVDotNet.exe SCRIPT.dll < input");
                return 2;
            }
            Load(args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Output.WriteLine("> " + line);
                Execute(line);
            }
            return 0;
        }
    }
}
