// Host controls of the LSPD First Response stand-in (not part of the real library): duty, callouts and
// pursuits, used only by the start program (stubs/GameHost) and tests, never by the plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rage;

namespace LSPD_First_Response.Mod.API
{
    public static class LspdfrHost
    {
        internal static readonly List<Assembly> UserPlugins = new List<Assembly>();
        internal static readonly Dictionary<LHandle, Callout> Callouts = new Dictionary<LHandle, Callout>();
        internal static readonly List<Ped> PursuitMemberList = new List<Ped>();
        private static readonly List<Plugin> Plugins = new List<Plugin>();

        internal static LHandle CurrentCallout { get; private set; }

        internal static LHandle ActivePursuit { get; private set; }

        public static bool IsOnDuty { get; private set; }

        public static IReadOnlyList<Ped> PursuitMembers => PursuitMemberList.ToArray();

        /// <summary>
        /// Loads every assembly in Plugins/LSPDFR (plus the given ones, already loaded), creates each
        /// public non-abstract Plugin subclass and calls Initialize.
        /// </summary>
        public static void GoOnDuty(params Assembly[] extraPluginAssemblies)
        {
            if (IsOnDuty)
            {
                RageHost.Print("host", "already on duty");
                return;
            }

            UserPlugins.Clear();
            Plugins.Clear();
            // A plugin's references to other plugins resolve to the ones loaded from the folder.
            AppDomain.CurrentDomain.AssemblyResolve -= ResolvePluginAssembly;
            AppDomain.CurrentDomain.AssemblyResolve += ResolvePluginAssembly;
            foreach (Assembly assembly in extraPluginAssemblies ?? new Assembly[0])
            {
                if (assembly != null && !UserPlugins.Contains(assembly))
                {
                    UserPlugins.Add(assembly);
                }
            }

            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", "LSPDFR");
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.dll", SearchOption.TopDirectoryOnly).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        string name = AssemblyName.GetAssemblyName(file).Name;
                        if (UserPlugins.Any(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            RageHost.Print("host", "skipped " + Path.GetFileName(file) + " (already loaded)");
                            continue;
                        }

                        UserPlugins.Add(Assembly.LoadFrom(file));
                        RageHost.Print("host", "loaded " + Path.GetFileName(file));
                    }
                    catch (Exception ex)
                    {
                        RageHost.Print("host", "skipped " + Path.GetFileName(file) + " (not an assembly: " + ex.GetType().Name + ")");
                    }
                }
            }

            IsOnDuty = true;
            RageHost.Print("host", "on duty (agency lspd), " + UserPlugins.Count + " plugin assemblies");

            foreach (Assembly assembly in UserPlugins.ToArray())
            {
                foreach (Type type in GetLoadableTypes(assembly))
                {
                    if (!type.IsPublic || type.IsAbstract || !typeof(Plugin).IsAssignableFrom(type))
                    {
                        continue;
                    }

                    try
                    {
                        Plugin plugin = (Plugin)Activator.CreateInstance(type);
                        Plugins.Add(plugin);
                        RageHost.Print("host", "initializing plugin " + type.FullName);
                        plugin.Initialize();
                    }
                    catch (Exception ex)
                    {
                        RageHost.Print("host", "plugin " + type.FullName + " failed to initialize: " + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Calls Finally on each created plugin and leaves duty.
        /// </summary>
        private static Assembly ResolvePluginAssembly(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            return UserPlugins.FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static void GoOffDuty()
        {
            if (!IsOnDuty)
            {
                RageHost.Print("host", "not on duty");
                return;
            }

            // Going off duty ends the running callout and pursuit.
            if (CurrentCallout != null)
            {
                FinishCallout();
            }

            if (ActivePursuit != null)
            {
                EndPursuit();
            }

            foreach (Plugin plugin in Plugins)
            {
                try
                {
                    RageHost.Print("host", "finalizing plugin " + plugin.GetType().FullName);
                    plugin.Finally();
                }
                catch (Exception ex)
                {
                    RageHost.Print("host", "plugin " + plugin.GetType().FullName + " failed in Finally: " + ex);
                }
            }

            Plugins.Clear();
            IsOnDuty = false;
            RageHost.Print("host", "off duty");
        }

        public static LHandle AcceptCallout(string name, Vector3 position, string friendlyName, string message, string advisory)
        {
            var handle = new LHandle();
            Callouts[handle] = new Callout
            {
                ScriptName = name,
                FriendlyName = friendlyName,
                CalloutMessage = message,
                CalloutAdvisory = advisory,
                CalloutPosition = position
            };
            CurrentCallout = handle;
            RageHost.Print("host", "callout accepted: " + name + " (" + friendlyName + ") at " + position.X + ", " + position.Y + ", " + position.Z + " [" + handle + "]");
            // In LSPD First Response the player accepts a callout in game; here the host creates
            // the handle, records it as the current callout and raises the accepted event itself.
            Events.RaiseCalloutAccepted(handle);
            return handle;
        }

        public static void FinishCallout()
        {
            LHandle handle = CurrentCallout;
            if (handle == null)
            {
                RageHost.Print("host", "no callout running");
                return;
            }

            CurrentCallout = null;
            RageHost.Print("host", "callout finished [" + handle + "]");
            Events.RaiseCalloutFinished(handle);
        }

        public static void RefuseCallout(string name)
        {
            var handle = new LHandle();
            RageHost.Print("host", "callout not accepted: " + name + " [" + handle + "]");
            Events.RaiseCalloutNotAccepted(handle);
        }

        public static LHandle StartPursuit()
        {
            ActivePursuit = new LHandle();
            PursuitMemberList.Clear();
            RageHost.Print("host", "pursuit started [" + ActivePursuit + "]");
            return ActivePursuit;
        }

        public static void EndPursuit()
        {
            if (ActivePursuit == null)
            {
                RageHost.Print("host", "no pursuit running");
                return;
            }

            RageHost.Print("host", "pursuit ended [" + ActivePursuit + "], " + PursuitMemberList.Count + " cops had joined");
            ActivePursuit = null;
            PursuitMemberList.Clear();
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
            catch (Exception ex)
            {
                RageHost.Print("host", "cannot read types of " + assembly.GetName().Name + ": " + ex.GetType().Name);
                return new Type[0];
            }
        }
    }
}
