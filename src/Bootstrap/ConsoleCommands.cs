using Rage.Attributes;

namespace CalloutResponse.Core.Bootstrap
{
    /// <summary>
    /// Console commands registered by EntryPoint; each toggles the settings menu.
    /// </summary>
    public static class ConsoleCommands
    {
        [ConsoleCommand]
        public static void CRConfig()
        {
            EntryPoint.ToggleConsoleConfigMenu();
        }

        [ConsoleCommand]
        public static void CalloutConfig()
        {
            EntryPoint.ToggleConsoleConfigMenu();
        }
    }
}
