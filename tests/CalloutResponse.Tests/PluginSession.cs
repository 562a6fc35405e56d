using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalloutResponse.Core.Bootstrap;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalloutResponse.Tests
{
    /// <summary>
    /// Goes on duty with the plugin through the LSPDFR stand-in in a fresh world, with the given
    /// Config.ini text (missing keys keep their defaults) in an emptied Plugins/LSPDFR folder
    /// unless it is kept, and goes off duty on Dispose.
    /// </summary>
    internal sealed class PluginSession : IDisposable
    {
        public static readonly string GameFolder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string PluginsFolder = Path.Combine(GameFolder, "Plugins", "LSPDFR");
        public static readonly string DataFolder = Path.Combine(PluginsFolder, "CalloutResponse");

        public PluginSession(string configIni = null, params string[] installedPlugins)
            : this(configIni, false, installedPlugins)
        {
        }

        public PluginSession(string configIni, bool keepPluginsFolder, params string[] installedPlugins)
        {
            RageHost.Echo = false;
            RageHost.Reset(new Vector3(0f, 0f, 0f));
            if (!keepPluginsFolder && Directory.Exists(PluginsFolder))
            {
                Directory.Delete(PluginsFolder, true);
            }

            Directory.CreateDirectory(DataFolder);
            foreach (string plugin in installedPlugins)
            {
                Install(plugin);
            }

            if (configIni != null)
            {
                File.WriteAllText(Path.Combine(DataFolder, "Config.ini"), configIni);
            }

            LspdfrHost.GoOnDuty(typeof(EntryPoint).Assembly);
            Assert.True(RageHost.RunUntil(() => Printed("Callout Response initialization completed."), 10000), "plugin did not start");
        }

        public static Ped Player => RageHost.Player;

        /// <summary>
        /// Copies a stand-in plugin beside the test assembly into Plugins/LSPDFR; Policing
        /// Redefined also gets its CommonDataFramework.dll placeholder.
        /// </summary>
        public static void Install(string assemblyName)
        {
            Directory.CreateDirectory(PluginsFolder);
            File.Copy(Path.Combine(GameFolder, assemblyName + ".dll"), Path.Combine(PluginsFolder, assemblyName + ".dll"), true);
            if (assemblyName == "PolicingRedefined")
            {
                File.WriteAllText(Path.Combine(PluginsFolder, "CommonDataFramework.dll"), string.Empty);
            }
        }

        public static bool Printed(string text)
        {
            return RageHost.Output.Any(line => line.Contains(text));
        }

        public static void WaitFor(string text, int timeoutMs = 5000)
        {
            Assert.True(RageHost.RunUntil(() => Printed(text), timeoutMs), "not printed: " + text + Environment.NewLine + string.Join(Environment.NewLine, RageHost.Output.Reverse().Take(30).Reverse()));
        }

        public static void Press(Keys key, int times)
        {
            for (int i = 0; i < times; i++)
            {
                RageHost.Press(key);
            }
        }

        /// <summary>
        /// The entity's line in the stand-in's world listing (seat, siren, cuffs, task).
        /// </summary>
        public static string WorldLine(Entity entity)
        {
            string prefix = (entity is Ped ? "ped " : "vehicle ") + entity.Handle + " ";
            return RageHost.DescribeWorld().Split('\n').First(line => line.StartsWith(prefix, StringComparison.Ordinal));
        }

        public void Dispose()
        {
            LspdfrHost.GoOffDuty();
            // The plugin's short-lived fibers (such as a pending announcement) finish, as they
            // would in the game, before the world is reset.
            RageHost.Run(700);
            RageHost.Reset(new Vector3(0f, 0f, 0f));
        }
    }
}
