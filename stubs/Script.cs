// Stand-in of ScriptHookVDotNet's Script and Game: scripts are ticked by the host's frames (Host.cs).
using System;

namespace GTA
{
    public abstract class Script
    {
        private bool inTick;

        protected Script()
        {
            Host.Scripts.Add(this);
        }

        public int Interval { get; set; }

        public event EventHandler Tick;

        // The stand-in has no keyboard, so no key is ever reported.
#pragma warning disable CS0067
        public event System.Windows.Forms.KeyEventHandler KeyDown;
#pragma warning restore CS0067

        /// <summary>
        /// This runs frames for the given time, at least one, while the calling script stays inside
        /// its tick and so is not ticked again.
        /// </summary>
        public static void Wait(int ms)
        {
            int end = Host.GameTime + ms;
            do
            {
                Host.RunFrame();
            }
            while (Host.GameTime < end);
        }

        internal void RaiseTick()
        {
            if (inTick)
            {
                return;
            }
            inTick = true;
            try
            {
                Tick?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                inTick = false;
            }
        }
    }

    public static class Game
    {
        public static int GameTime => Host.GameTime;

        public static Player Player => Host.Player;

        public static bool IsControlJustPressed(Control control) => Host.Pressed == control;
    }

    public sealed class Player
    {
        internal Player(Ped character, int money)
        {
            Character = character;
            Money = money;
        }

        public Ped Character { get; }

        public int Money { get; set; }
    }
}
