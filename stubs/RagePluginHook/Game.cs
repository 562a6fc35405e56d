// Stand-in for RAGE Plugin Hook's Game and Player classes (not the real library): the log file, the
// printed notifications and help texts, the game clock, the held keys and the console commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Rage
{
    public static class Game
    {
        internal static readonly List<MethodInfo> ConsoleCommands = new List<MethodInfo>();
        private static readonly object LogLock = new object();
        private static readonly Player Player = new Player();
        private static int lastNotification;

        public static uint GameTime
        {
            get { return (uint)RageHost.Now; }
        }

        public static Player LocalPlayer
        {
            get { return Player; }
        }

        public static void LogTrivial(string text)
        {
            lock (LogLock)
            {
                try
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RagePluginHook.log");
                    File.AppendAllText(path, text + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            RageHost.Print("log", text);
        }

        public static uint DisplayNotification(string text)
        {
            uint id = (uint)Interlocked.Increment(ref lastNotification);
            RageHost.Print("notify", text);
            return id;
        }

        public static void RemoveNotification(uint id)
        {
            RageHost.Print("help", "notification " + id + " removed");
        }

        /// <summary>
        /// Reads the keys the host marks as held, not the physical keyboard as RAGE Plugin Hook
        /// does.
        /// </summary>
        public static bool IsKeyDown(Keys key)
        {
            return RageHost.IsHeld(key);
        }

        public static void DisplayHelp(string text)
        {
            RageHost.Print("help", text);
        }

        public static void HideHelp()
        {
            RageHost.Print("help", "(hidden)");
        }

        /// <summary>
        /// Only records the methods, skipping nulls and repeats, whereas RAGE Plugin Hook registers
        /// them as console commands.
        /// </summary>
        public static void AddConsoleCommands(MethodInfo[] methods)
        {
            lock (ConsoleCommands)
            {
                foreach (MethodInfo method in methods ?? new MethodInfo[0])
                {
                    if (method != null && !ConsoleCommands.Contains(method))
                    {
                        ConsoleCommands.Add(method);
                    }
                }
            }
        }
    }

    public class Player
    {
        internal Player()
        {
        }

        public Ped Character
        {
            get { return RageHost.Player; }
        }
    }
}
