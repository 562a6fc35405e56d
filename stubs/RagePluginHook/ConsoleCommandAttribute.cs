// Stand-in for RAGE Plugin Hook's ConsoleCommandAttribute (not the real library): marks the methods
// a plugin hands to Game.AddConsoleCommands.
using System;

namespace Rage.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConsoleCommandAttribute : Attribute
    {
    }
}
