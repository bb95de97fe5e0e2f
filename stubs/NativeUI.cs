// Small working replacement of NativeUI's big message: the rank-up message is drawn on the host's
// screen (Host.cs) for the time it is given.
using GTA;

namespace NativeUI
{
    public static class BigMessageThread
    {
        public static BigMessageHandler MessageInstance { get; } = new BigMessageHandler();
    }

    public class BigMessageHandler
    {
        public void ShowRankupMessage(string message, string subtitle, int rank, int time)
        {
            Host.TimedTexts[message + " / " + subtitle + " / " + rank] = Game.GameTime + time;
        }
    }
}
