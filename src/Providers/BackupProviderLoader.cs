/*
 * Builds the list of backup providers at startup and picks one of them for each request.
 * LoadAllProviders creates each candidate and passes it through AddBuiltInProvider, which runs
 * Initialize and keeps the provider only on success, logging any failure. The survivors come back
 * in a fixed rank order. SelectProvider takes that list and a preferred kind and returns one
 * available provider. BuildAvailableSummary turns the same list into a one-line status string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rage;

namespace CalloutResponse.Core.Providers
{
    internal static class BackupProviderLoader
    {
        /// <summary>
        /// Compares each loaded LSPDFR user plugin assembly name with pluginName, ignoring case,
        /// and skips null assemblies and blank names. An exception from the plugin query is logged
        /// and treated as not loaded, so a failing query drops only the optional wrappers.
        /// </summary>
        private static readonly Func<string, bool> IsPluginLoaded = (pluginName) =>
        {
            try
            {
                return LSPD_First_Response.Mod.API.Functions.GetAllUserPlugins()
                    .Any(assembly => assembly != null
                                     && assembly.GetName() != null
                                     && !string.IsNullOrWhiteSpace(assembly.GetName().Name)
                                     && assembly.GetName().Name.Equals(pluginName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[CalloutResponse] Failed checking loaded plugins for '" + pluginName + "': " + ex);
                return false;
            }
        };

        /// <summary>
        /// The native provider is always attempted first, and the optional wrappers are added only
        /// when their plugin assembly is loaded, so a missing plugin never touches wrapper types at
        /// load time. A running native provider is kept, so the units it tracks stay managed.
        /// </summary>
        public static IReadOnlyList<IBackupProvider> LoadAllProviders(NativeLspdfrProvider runningNativeProvider = null)
        {
            var providers = new List<IBackupProvider>();

            // A provider that is passed in is reused and initialized again through
            // AddBuiltInProvider; without one, a fresh native provider is created.
            AddBuiltInProvider(providers, runningNativeProvider ?? new NativeLspdfrProvider(), "Native LSPDFR");

            if (IsPluginLoaded("PolicingRedefined"))
            {
                AddBuiltInProvider(providers, new PolicingRedefinedWrapper(), "Policing Redefined");
            }
            else
            {
                Game.LogTrivial("[CalloutResponse] Policing Redefined not detected. Skipping PR wrapper.");
            }

            if (IsPluginLoaded("UltimateBackup"))
            {
                AddBuiltInProvider(providers, new UltimateBackupWrapper(), "Ultimate Backup");
            }
            else
            {
                Game.LogTrivial("[CalloutResponse] Ultimate Backup not detected. Skipping UB wrapper.");
            }

            // Ranking by kind fixes the order whatever the insertion order was, and any other kind
            // sorts last with 99; OrderBy is stable, so equal ranks keep insertion order.
            return providers
                .Where(p => p != null)
                .OrderBy(p =>
                {
                    if (p.Kind == ProviderKind.NativeLspdfr) return 0;
                    if (p.Kind == ProviderKind.PolicingRedefined) return 1;
                    if (p.Kind == ProviderKind.UltimateBackup) return 2;
                    return 99;
                })
                .ToList();
        }

        /// <summary>
        /// Returns null for a null or empty list or when nothing reports available. Example: with
        /// native preferred and both PR and native available, native is returned; if native reports
        /// unavailable, the chain below returns PR instead.
        /// </summary>
        public static IBackupProvider SelectProvider(IReadOnlyList<IBackupProvider> providers, ProviderKind preferredKind)
        {
            if (providers == null || providers.Count == 0)
            {
                return null;
            }

            // This query is deferred, so each FirstOrDefault below enumerates the list again and
            // rereads IsAvailable.
            var availableProviders = providers.Where(p => p != null && p.IsAvailable);

            if (preferredKind != ProviderKind.Auto)
            {
                var preferred = availableProviders.FirstOrDefault(p => p.Kind == preferredKind);
                if (preferred != null)
                {
                    return preferred;
                }
            }

            // Preferred chain when available: PR -> UB -> Native
            var pr = availableProviders.FirstOrDefault(p => p.Kind == ProviderKind.PolicingRedefined);
            if (pr != null)
            {
                return pr;
            }

            var ub = availableProviders.FirstOrDefault(p => p.Kind == ProviderKind.UltimateBackup);
            if (ub != null)
            {
                return ub;
            }

            var native = availableProviders.FirstOrDefault(p => p.Kind == ProviderKind.NativeLspdfr);
            if (native != null)
            {
                return native;
            }

            return availableProviders.FirstOrDefault();
        }

        /// <summary>
        /// Lists entries in list order, such as "Policing Redefined:Ready", joined by commas; null
        /// entries show as Null and a null or empty list gives None.
        /// </summary>
        public static string BuildAvailableSummary(IReadOnlyList<IBackupProvider> providers)
        {
            if (providers == null || providers.Count == 0)
            {
                return "None";
            }

            return string.Join(", ", providers.Select(p => p == null
                ? "Null"
                : p.DisplayName + ":" + (p.IsAvailable ? "Ready" : "Unavailable")));
        }

        /// <summary>
        /// A false Initialize result is logged with IsAvailable and the provider is dropped. The
        /// separate catches tell dependency load failures (missing file, type load, missing method)
        /// apart from other errors. None of them propagate, so one bad provider cannot stop the
        /// rest from loading.
        /// </summary>
        private static void AddBuiltInProvider(List<IBackupProvider> providers, IBackupProvider provider, string label)
        {
            try
            {
                bool initialized = provider.Initialize();
                Game.LogTrivial("[CalloutResponse] Built-in provider " + label + " initialize result: " + initialized + ", available: " + provider.IsAvailable);
                if (initialized)
                {
                    providers.Add(provider);
                }
            }
            catch (System.IO.FileNotFoundException ex)
            {
                Game.LogTrivial("[CalloutResponse] Optional provider dependency missing for " + label + ": " + ex.Message);
            }
            catch (TypeLoadException ex)
            {
                Game.LogTrivial("[CalloutResponse] Optional provider type load failure for " + label + ": " + ex.Message);
            }
            catch (MissingMethodException ex)
            {
                Game.LogTrivial("[CalloutResponse] Optional provider API mismatch for " + label + ": " + ex.Message);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[CalloutResponse] Failed creating built-in provider " + label + ": " + ex);
            }
        }
    }
}
