/*
 * Holds callsign word pools and service prefixes per unit kind and hands out random picks from
 * them. Load starts from an instance holding the built-in lists. It then either writes those lists
 * to CallsignRules.ini, or replaces each kind's list with the one the file gives. Only kinds
 * already in the two dictionaries are read, so a file key naming any other kind has no effect.
 * GetWordPoolValue and GetServicePrefix then choose with the Random the caller passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalloutResponse.Core.Configuration;
using CalloutResponse.Core.Providers;
using Rage;

namespace CalloutResponse.Core.Audio
{
    /// <summary>
    /// Word pools and service prefixes for dispatch callsigns, read from CallsignRules.ini. A
    /// missing file is written with the defaults first. Words holding '-' are dropped, because a
    /// callsign is split on '-', and an empty list falls back to its default.
    /// </summary>
    internal sealed class CallsignRuleSet
    {
        private const string WordPoolSection = "WordPools";
        private const string ServicePrefixSection = "ServicePrefixes";
        /// <summary>
        /// Patrol and StatePatrol share this one array, but Read swaps dictionary entries and never
        /// edits an array, so a file list for one of them leaves the other on the defaults.
        /// </summary>
        private static readonly string[] DefaultPatrolWords = { "ADAM", "BOY", "CHARLES", "DAVID", "EDWARD", "FRANK", "GEORGE", "HENRY", "IDA", "JOHN", "KING", "LINCOLN", "MERRY", "OCEAN", "PAUL", "QUEEN", "ROBERT", "SAM", "TOM", "UNION", "VICTOR", "WILLIAM", "XRAY", "YOUNG", "ZEBRA" };

        private readonly Dictionary<ResponseUnitKind, string[]> _wordPools = new Dictionary<ResponseUnitKind, string[]>
        {
            { ResponseUnitKind.Patrol, DefaultPatrolWords },
            { ResponseUnitKind.StatePatrol, DefaultPatrolWords },
            { ResponseUnitKind.Swat, new[] { "NORA" } }
        };

        private readonly Dictionary<ResponseUnitKind, string[]> _servicePrefixes = new Dictionary<ResponseUnitKind, string[]>
        {
            { ResponseUnitKind.Ambulance, new[] { "EMS" } },
            { ResponseUnitKind.Firetruck, new[] { "FIRE" } },
            { ResponseUnitKind.Coroner, new[] { "CORONER" } }
        };

        public static CallsignRuleSet Load()
        {
            var rules = new CallsignRuleSet();
            PrPaths.EnsurePluginDirectory();
            var ini = new InitializationFile(PrPaths.CallsignRulesPath, true);

            // A first run writes the defaults so users have a complete file to edit.
            if (!ini.Exists())
            {
                rules.Save(ini);
                return rules;
            }

            Read(ini, WordPoolSection, rules._wordPools);
            Read(ini, ServicePrefixSection, rules._servicePrefixes);
            return rules;
        }

        public string GetWordPoolValue(ResponseUnitKind unitKind, Random random)
        {
            string[] pool;
            // Ambulance, Firetruck and Coroner have no pool and borrow Patrol's. Read can only
            // replace that with a non-empty list, so the pick below never meets an empty array.
            if (!_wordPools.TryGetValue(unitKind, out pool))
            {
                pool = _wordPools[ResponseUnitKind.Patrol];
            }

            // The upper bound of Random.Next is exclusive, so every index from 0 to Length - 1 can
            // come up.
            return pool[random.Next(0, pool.Length)];
        }

        public string GetServicePrefix(ResponseUnitKind unitKind, Random random)
        {
            string[] prefixes;
            // Kinds without a prefix list use their upper-cased enum name, so Swat gives "SWAT"
            // and StatePatrol gives "STATEPATROL".
            return _servicePrefixes.TryGetValue(unitKind, out prefixes)
                ? prefixes[random.Next(0, prefixes.Length)]
                : unitKind.ToString().ToUpperInvariant();
        }

        private static void Read(InitializationFile ini, string section, Dictionary<ResponseUnitKind, string[]> values)
        {
            // The keys are copied first because the loop writes back into the same dictionary it
            // walks.
            foreach (var unitKind in values.Keys.ToList())
            {
                // A value of "adam, boy-1 ,,Charles" yields ADAM and CHARLES. A missing key reads
                // as an empty string, which splits to one empty word that is filtered out, so the
                // default stays in place.
                string[] words = ini.ReadString(section, unitKind.ToString(), string.Empty)
                    .Split(',')
                    .Select(word => word.Trim().ToUpperInvariant())
                    .Where(word => word.Length > 0 && !word.Contains("-"))
                    .ToArray();

                if (words.Length > 0)
                {
                    values[unitKind] = words;
                }
            }
        }

        private void Save(InitializationFile ini)
        {
            foreach (var pair in _wordPools)
            {
                // Lists are written comma-joined, the same form Read splits and trims.
                ini.Write(WordPoolSection, pair.Key.ToString(), string.Join(",", pair.Value));
            }

            foreach (var pair in _servicePrefixes)
            {
                ini.Write(ServicePrefixSection, pair.Key.ToString(), string.Join(",", pair.Value));
            }
        }
    }
}
