// Stand-in of ScriptHookVDotNet's GTA.UI: notifications are printed at once, help text is drawn on
// the frame's screen (Host.cs).
namespace GTA.UI
{
    public static class Notification
    {
        public static void Show(string message, bool blinking)
        {
            Host.Output.WriteLine("notification: " + message);
        }
    }

    public static class Screen
    {
        public static void ShowHelpTextThisFrame(string helpText)
        {
            Host.Draw("help: " + helpText);
        }
    }
}
