/*
 * Builds every file and folder location the plugin uses from the game's base directory, keeping
 * separate current and older locations. EnsurePluginDirectory creates the data folder and copies
 * each older config, profile or callsign file to its current path only when the current file is
 * missing. Several properties are aliases that resolve to the same path.
 */
using System;
using System.IO;

namespace CalloutResponse.Core.Configuration
{
    internal static class PrPaths
    {
        public const string PublicPluginName = "Callout Response";
        public const string PublicShortName = "CalloutResponse";
        public const string LegacyShortName = "PriorityResponse";
        public const string PublicDllName = "CalloutResponse.dll";
        public const string LegacyDllName = "PriorityResponse.Core.dll";

        /// <summary>
        /// These four aliases point at only two paths: the plugin data folder and
        /// ResponseProfiles.xml.
        /// </summary>
        public static string PluginDirectory => PluginDataPath;
        public static string PluginFolderPath => PluginDataPath;
        public static string PriorityXmlPath => ResponseProfilesXmlPath;
        public static string CalloutPrioritiesXmlPath => ResponseProfilesXmlPath;
        public static string NewDllPath { get => Path.Combine(PluginsLspdfrPath, PublicDllName); }
        public static string LegacyDllPath { get => Path.Combine(PluginsLspdfrPath, LegacyDllName); }

        public static bool IsLegacyDllPresent()
        {
            // Any exception while checking is treated as the file being absent.
            try { return File.Exists(LegacyDllPath); } catch { return false; }
        }

        /// <summary>
        /// Taken from the AppDomain base directory. Static initializers run in text order, so this
        /// must stay above the paths built from it.
        /// </summary>
        public static string GameRootPath { get; } =
            AppDomain.CurrentDomain.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

        public static string PluginsLspdfrPath { get; } =
            Path.Combine(GameRootPath, "Plugins", "LSPDFR");

        public static string PluginDataPath { get; } =
            Path.Combine(PluginsLspdfrPath, "CalloutResponse");

        public static string LegacyPluginDataPath { get; } =
            Path.Combine(PluginsLspdfrPath, "PriorityResponse");

        public static string LspdfrDirectory { get; } =
            Path.Combine(GameRootPath, "lspdfr");

        public static string IniPath { get; } =
            Path.Combine(PluginDataPath, "Config.ini");

        public static string LegacyIniPath { get; } =
            Path.Combine(LegacyPluginDataPath, "PriorityResponse.ini");

        /// <summary>CalloutResponse ResponseProfiles.xml</summary>
        public static string ResponseProfilesXmlPath { get; } =
            Path.Combine(PluginDataPath, "ResponseProfiles.xml");

        /// <summary>Legacy PriorityResponse.CalloutPriorities.xml in PriorityResponse folder</summary>
        public static string LegacyPriorityXmlPath { get; } =
            Path.Combine(LegacyPluginDataPath, "PriorityResponse.CalloutPriorities.xml");

        /// <summary>CalloutResponse/CallsignRules.ini</summary>
        public static string CallsignRulesPath { get; } =
            Path.Combine(PluginDataPath, "CallsignRules.ini");

        public static string LegacyCallsignRulesPath { get; } =
            Path.Combine(LegacyPluginDataPath, "PriorityResponse.CallsignRules.ini");

        /// <summary>
        /// Ensure config and priorities live in CalloutResponse\
        /// </summary>
        public static void EnsurePluginDirectory()
        {
            // CreateDirectory does nothing if the folder already exists, so this is safe to call
            // on every Load.
            Directory.CreateDirectory(PluginDataPath);

            // Migrate from PriorityResponse\ when legacy files exist.
            MigrateLegacyFile(LegacyIniPath, IniPath);
            // Each file is migrated on its own, so an existing new INI does not stop the XML or
            // callsign rules from being copied.
            MigrateLegacyFile(LegacyPriorityXmlPath, ResponseProfilesXmlPath);
            MigrateLegacyFile(LegacyCallsignRulesPath, CallsignRulesPath);
        }

        /// <summary>
        /// Copies only when the new file is missing and the old one exists; the old file stays
        /// where it is. Errors are swallowed, so a failed copy leaves the new path missing, and for
        /// the INI, Load then writes defaults.
        /// </summary>
        private static void MigrateLegacyFile(string legacyPath, string newPath)
        {
            try
            {
                if (File.Exists(newPath) || !File.Exists(legacyPath)) return;
                string dir = Path.GetDirectoryName(newPath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                // overwrite: false means a file that appears at newPath between the check and the
                // copy causes an exception, which is then ignored.
                File.Copy(legacyPath, newPath, overwrite: false);
            }
            catch { }
        }
    }
}
