/*
 * Reads and writes the XML file that maps callout title phrases to priority tiers. Loading prefers
 * the response-profiles file and falls back to the legacy priority file; when neither exists, it
 * first writes a default phrase set. The code reads either format into plain per-tier phrase lists
 * or into full match specs with category, responder counts and flags. Save rebuilds the
 * response-profiles file from per-tier phrase lists, copying attributes of existing profiles and
 * matches so settings not edited as phrases survive. Shared helpers normalize phrases, parse tier
 * names and read lenient attribute values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CalloutResponse.Core.Configuration;
using CalloutResponse.Core.Providers;

namespace CalloutResponse.Core.Matching
{
    internal static class PriorityPhraseLoader
    {
        /// <summary>
        /// Save writes, and LoadEditable returns, these tiers and only these, in this order;
        /// phrases stored under any other tier are dropped on the next save.
        /// </summary>
        private static readonly PriorityTier[] EditableTierOrder = new[] {
            PriorityTier.NoPriority,
            PriorityTier.Low,
            PriorityTier.Medium,
            PriorityTier.High
        };

        /// <summary>
        /// From a legacy file only Tier and Text are set, so category, counts and flags keep the
        /// spec's defaults.
        /// </summary>
        public static List<ResponseProfileMatchSpec> LoadProfileMatches()
        {
            PrPaths.EnsurePluginDirectory();
            // The response-profiles file wins whenever it exists, even if a legacy file is also
            // present.
            string path = System.IO.File.Exists(PrPaths.ResponseProfilesXmlPath)
                ? PrPaths.ResponseProfilesXmlPath
                : PrPaths.LegacyPriorityXmlPath;

            if (!System.IO.File.Exists(path))
            {
                // Save writes the defaults to the response-profiles path, so this load and every
                // later one read that file instead of the legacy one.
                Save(CreateDefaultEditableProfiles());
                path = PrPaths.ResponseProfilesXmlPath;
            }

            // A malformed file makes XDocument.Load throw; the exception propagates to the caller
            // rather than being caught here.
            var root = XDocument.Load(path).Root;
            if (root == null)
            {
                return new List<ResponseProfileMatchSpec>();
            }

            // The root name alone picks the format, compared case-insensitively; any other root
            // name is read as the legacy layout.
            if (string.Equals(root.Name.LocalName, "ResponseProfiles", StringComparison.OrdinalIgnoreCase))
            {
                return LoadResponseProfileMatches(root);
            }

            var legacy = new Dictionary<PriorityTier, List<string>>();
            LoadLegacyPriorityPhrases(root, legacy);
            return legacy
                .SelectMany(pair => (pair.Value ?? new List<string>()).Select(phrase => new ResponseProfileMatchSpec
                {
                    Tier = pair.Key,
                    Text = phrase
                }))
                .ToList();
        }

        /// <summary>
        /// Tiers with no profile in the file are absent from the result rather than mapped to empty
        /// lists.
        /// </summary>
        public static Dictionary<PriorityTier, List<string>> Load()
        {
            PrPaths.EnsurePluginDirectory();
            var result = new Dictionary<PriorityTier, List<string>>();

            string path = System.IO.File.Exists(PrPaths.ResponseProfilesXmlPath)
                ? PrPaths.ResponseProfilesXmlPath
                : PrPaths.LegacyPriorityXmlPath;

            if (!System.IO.File.Exists(path))
            {
                Save(CreateDefaultEditableProfiles());
                path = PrPaths.ResponseProfilesXmlPath;
            }

            var root = XDocument.Load(path).Root;
            if (root == null)
            {
                return result;
            }

            if (string.Equals(root.Name.LocalName, "ResponseProfiles", StringComparison.OrdinalIgnoreCase))
            {
                LoadResponseProfiles(root, result);
            }
            else
            {
                LoadLegacyPriorityPhrases(root, result);
            }

            return result;
        }

        /// <summary>
        /// Guarantees exactly the four editable tiers as keys, each with a trimmed, de-duplicated
        /// list; an Unknown entry from a legacy file is discarded here.
        /// </summary>
        public static Dictionary<PriorityTier, List<string>> LoadEditable()
        {
            var loaded = Load();
            var clean = new Dictionary<PriorityTier, List<string>>();

            foreach (var tier in EditableTierOrder)
            {
                List<string> phrases;
                if (!loaded.TryGetValue(tier, out phrases) || phrases == null)
                {
                    phrases = new List<string>();
                }

                clean[tier] = NormalizePhrases(phrases);
            }

            return clean;
        }

        /// <summary>
        /// An unreadable existing file is treated as absent, so its profile and match attributes
        /// are lost and defaults are written instead. A null dictionary writes four profiles with
        /// empty TitleMatches.
        /// </summary>
        public static void Save(IDictionary<PriorityTier, List<string>> priorities)
        {
            PrPaths.EnsurePluginDirectory();
            XDocument existing = null;
            if (System.IO.File.Exists(PrPaths.ResponseProfilesXmlPath))
            {
                try { existing = XDocument.Load(PrPaths.ResponseProfilesXmlPath); } catch { existing = null; }
            }
            var root = new XElement("ResponseProfiles");
            root.SetAttributeValue("version", "1.0");

            foreach (var tier in EditableTierOrder)
            {
                // A tier missing from the input still gets a profile with an empty TitleMatches
                // element. A null list is accepted, because NormalizePhrases treats null as empty.
                List<string> phrases = priorities != null && priorities.ContainsKey(tier) ? priorities[tier] : new List<string>();
                var profileElement = BuildProfileElement(tier, existing);
                var matchesElement = new XElement("TitleMatches");

                foreach (var phrase in NormalizePhrases(phrases))
                {
                    var existingMatch = FindExistingMatch(existing, tier, phrase);
                    // Copying the old Match keeps its other attributes and child content, and only
                    // Text is overwritten. For example, an old Match with Text="Bomb" Swat="2" and
                    // the phrase "bomb" becomes Text="bomb" Swat="2".
                    var matchElement = existingMatch != null ? new XElement(existingMatch) : new XElement("Match");
                    matchElement.SetAttributeValue("Text", phrase);
                    matchesElement.Add(matchElement);
                }

                profileElement.Add(matchesElement);
                root.Add(profileElement);
            }

            var document = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
            // The whole file is replaced; only ResponseProfile elements are rebuilt, so anything
            // else under the old root is not carried over.
            document.Save(PrPaths.ResponseProfilesXmlPath);
        }

        /// <summary>
        /// Descendants finds Match elements at any depth inside a profile, not only under
        /// TitleMatches. Profiles whose id does not parse to a tier are skipped.
        /// </summary>
        private static List<ResponseProfileMatchSpec> LoadResponseProfileMatches(XElement root)
        {
            var result = new List<ResponseProfileMatchSpec>();
            foreach (var profile in root.Elements("ResponseProfile"))
            {
                var tier = ParseTier((string)profile.Attribute("id"));
                if (tier == PriorityTier.Unknown)
                {
                    continue;
                }

                foreach (var match in profile.Descendants("Match"))
                {
                    string text = ReadMatchText(match);
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    result.Add(new ResponseProfileMatchSpec
                    {
                        Tier = tier,
                        Text = text,
                        Category = ReadStringAttribute(match, "Category", string.Empty),
                        AmbulanceCount = ReadIntAttribute(match, 0, "Ambulance", "AmbulanceCount", "EMS", "EMSCount", "Ambo", "AmboCount"),
                        FireCount = ReadIntAttribute(match, 0, "Fire", "FireCount"),
                        CoronerCount = ReadIntAttribute(match, 0, "Coroner", "CoronerCount", "Crnor", "CrnorCount"),
                        SwatCount = ReadIntAttribute(match, 0, "Swat", "SWAT", "SwatCount", "SWATCount"),
                        AllowRoadblocks = ReadBoolAttribute(match, false, "AllowRoadblocks", "Roadblocks"),
                        AllowAmbientBackup = ReadBoolAttribute(match, false, "AllowAmbientBackup", "AmbientBackup"),
                        AllowStaging = ReadBoolAttribute(match, false, "AllowStaging", "Staging")
                    });
                }
            }

            // Removes duplicates by tier id plus text, ignoring case, and keeps the first
            // occurrence with its attributes. For example, two High matches "Bomb" and "bomb" both
            // key to "high|bomb", so one is kept. The same text under two tiers stays twice.
            return result
                .GroupBy(match => (ToProfileId(match.Tier) + "|" + (match.Text ?? string.Empty)).ToLowerInvariant())
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// If an id repeats, the later profile's list replaces the earlier one for that tier,
        /// whereas LoadResponseProfileMatches merges them.
        /// </summary>
        private static void LoadResponseProfiles(XElement root, IDictionary<PriorityTier, List<string>> result)
        {
            foreach (var profile in root.Elements("ResponseProfile"))
            {
                var tier = ParseTier((string)profile.Attribute("id"));
                if (tier == PriorityTier.Unknown)
                {
                    continue;
                }

                var phrases = profile.Descendants("Match")
                    .Select(ReadMatchText)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                result[tier] = phrases;
            }
        }

        /// <summary>
        /// Unlike the profile format, an unparsable or missing tier attribute is not skipped and
        /// lands under Unknown. Only direct Phrase children are read, and a repeated tier
        /// overwrites the earlier list.
        /// </summary>
        private static void LoadLegacyPriorityPhrases(XElement root, IDictionary<PriorityTier, List<string>> result)
        {
            foreach (var priority in root.Elements("Priority"))
            {
                var tier = ParseTier((string)priority.Attribute("tier"));
                var phrases = priority.Elements("Phrase")
                    .Select(p => (p.Value ?? string.Empty).Trim())
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                result[tier] = phrases;
            }
        }

        /// <summary>
        /// Only the old profile's name and attributes are copied, so its children are dropped and
        /// Save rebuilds TitleMatches. Existing values such as PatrolCountMin="3" are kept, and
        /// only missing ones get tier defaults. The id is always rewritten in canonical form, so
        /// "NoPriority" becomes "No".
        /// </summary>
        private static XElement BuildProfileElement(PriorityTier tier, XDocument existing)
        {
            var existingProfile = FindExistingProfile(existing, tier);
            var element = existingProfile != null ? new XElement(existingProfile.Name, existingProfile.Attributes()) : new XElement("ResponseProfile");
            element.SetAttributeValue("id", ToProfileId(tier));
            if (element.Attribute("PatrolCountMin") == null) element.SetAttributeValue("PatrolCountMin", GetDefaultPatrolMin(tier));
            if (element.Attribute("PatrolCountMax") == null) element.SetAttributeValue("PatrolCountMax", GetDefaultPatrolMax(tier));
            if (element.Attribute("ResponseCode") == null) element.SetAttributeValue("ResponseCode", GetDefaultResponseCode(tier));
            element.RemoveNodes();
            return element;
        }

        private static XElement FindExistingProfile(XDocument existing, PriorityTier tier)
        {
            if (existing == null || existing.Root == null)
            {
                return null;
            }

            // When several profiles parse to the same tier, the first one is used.
            return existing.Root.Elements("ResponseProfile").FirstOrDefault(profile => ParseTier((string)profile.Attribute("id")) == tier);
        }

        private static XElement FindExistingMatch(XDocument existing, PriorityTier tier, string phrase)
        {
            var profile = FindExistingProfile(existing, tier);
            if (profile == null)
            {
                return null;
            }

            // Comparison goes through ReadMatchText and ignores case, so a phrase stored as an
            // attribute or as element text is found either way.
            return profile.Descendants("Match").FirstOrDefault(match => string.Equals(ReadMatchText(match), phrase, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A non-blank Text attribute wins; otherwise the element's value is used, which joins all
        /// descendant text.
        /// </summary>
        private static string ReadMatchText(XElement match)
        {
            if (match == null)
            {
                return null;
            }

            string attributeValue = (string)match.Attribute("Text");
            if (!string.IsNullOrWhiteSpace(attributeValue))
            {
                return attributeValue.Trim();
            }

            return (match.Value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Used only when neither XML file exists, to seed the response-profiles file.
        /// </summary>
        private static Dictionary<PriorityTier, List<string>> CreateDefaultEditableProfiles()
        {
            return new Dictionary<PriorityTier, List<string>>
            {
                { PriorityTier.NoPriority, new List<string> { "traffic stop", "investigation", "noise complaint", "welfare check" } },
                { PriorityTier.Low, new List<string> { "shoplifting", "intoxicated", "suspicious person", "suspicious vehicle" } },
                { PriorityTier.Medium, new List<string> { "dead body", "traffic accident", "vehicle fire", "domestic disturbance", "pursuit" } },
                { PriorityTier.High, new List<string> { "active shooter", "officer down", "hostage", "bomb", "armed robbery" } }
            };
        }

        private static string ReadStringAttribute(XElement element, string attributeName, string defaultValue)
        {
            if (element == null || string.IsNullOrWhiteSpace(attributeName))
            {
                return defaultValue;
            }

            var attribute = element.Attribute(attributeName);
            string value = attribute != null ? attribute.Value : null;
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        /// <summary>
        /// A present but unparsable alias is skipped and the next alias tried, and negative values
        /// clamp to 0. For example, Ambulance="abc" EMS="-2" skips Ambulance, parses -2 from EMS
        /// and returns 0.
        /// </summary>
        private static int ReadIntAttribute(XElement element, int defaultValue, params string[] attributeNames)
        {
            if (element == null || attributeNames == null)
            {
                return defaultValue;
            }

            foreach (var attributeName in attributeNames)
            {
                if (string.IsNullOrWhiteSpace(attributeName))
                {
                    continue;
                }

                var attribute = element.Attribute(attributeName);
                if (attribute == null)
                {
                    continue;
                }

                int parsed;
                if (int.TryParse((attribute.Value ?? string.Empty).Trim(), out parsed))
                {
                    return Math.Max(0, parsed);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// bool.TryParse covers true/false in any case, and the word lists below cover other
        /// spellings. An unrecognized value moves on to the next alias; for example,
        /// AllowStaging="maybe" Staging="yes" returns true.
        /// </summary>
        private static bool ReadBoolAttribute(XElement element, bool defaultValue, params string[] attributeNames)
        {
            if (element == null || attributeNames == null)
            {
                return defaultValue;
            }

            foreach (var attributeName in attributeNames)
            {
                if (string.IsNullOrWhiteSpace(attributeName))
                {
                    continue;
                }

                var attribute = element.Attribute(attributeName);
                if (attribute == null)
                {
                    continue;
                }

                string value = (attribute.Value ?? string.Empty).Trim();
                bool parsedBool;
                if (bool.TryParse(value, out parsedBool))
                {
                    return parsedBool;
                }

                if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, "on", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, "active", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, "no", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, "off", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, "inactive", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Trims each phrase, drops blanks, and keeps the first spelling of case-insensitive
        /// duplicates in input order. For example, [" Bomb ", "bomb", ""] gives ["Bomb"].
        /// </summary>
        private static List<string> NormalizePhrases(IEnumerable<string> phrases)
        {
            var clean = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var phrase in phrases ?? Enumerable.Empty<string>())
            {
                string text = (phrase ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (!seen.Add(text))
                {
                    continue;
                }

                clean.Add(text);
            }

            return clean;
        }

        /// <summary>
        /// The no-priority spellings are checked first; anything else has its spaces removed and is
        /// parsed case-insensitively as an enum name, so "high" gives High. Enum.TryParse also
        /// accepts numeric strings.
        /// </summary>
        private static PriorityTier ParseTier(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return PriorityTier.Unknown;
            }

            string normalized = value.Trim();
            if (string.Equals(normalized, "No", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "None", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "NoPriority", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "No Priority", StringComparison.OrdinalIgnoreCase))
            {
                return PriorityTier.NoPriority;
            }

            PriorityTier parsed;
            return Enum.TryParse(normalized.Replace(" ", string.Empty), true, out parsed) ? parsed : PriorityTier.Unknown;
        }

        /// <summary>
        /// NoPriority is written as "No", which ParseTier reads back as NoPriority; every other
        /// tier uses its enum name.
        /// </summary>
        private static string ToProfileId(PriorityTier tier)
        {
            return tier == PriorityTier.NoPriority ? "No" : tier.ToString();
        }

        /// <summary>
        /// Default PatrolCountMin, written only when a profile lacks the attribute; tiers outside
        /// the four get 0.
        /// </summary>
        private static int GetDefaultPatrolMin(PriorityTier tier)
        {
            switch (tier)
            {
                case PriorityTier.NoPriority: return 0;
                case PriorityTier.Low: return 2;
                case PriorityTier.Medium: return 4;
                case PriorityTier.High: return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// Pairs with GetDefaultPatrolMin so each tier's default range is valid; for example, Low
        /// gets 2 to 4.
        /// </summary>
        private static int GetDefaultPatrolMax(PriorityTier tier)
        {
            switch (tier)
            {
                case PriorityTier.NoPriority: return 0;
                case PriorityTier.Low: return 4;
                case PriorityTier.Medium: return 6;
                case PriorityTier.High: return 6;
                default: return 0;
            }
        }

        /// <summary>
        /// Default ResponseCode, written only when the attribute is missing; any tier outside the
        /// four falls back to Code1.
        /// </summary>
        private static string GetDefaultResponseCode(PriorityTier tier)
        {
            switch (tier)
            {
                case PriorityTier.NoPriority: return "Code1";
                case PriorityTier.Low: return "Code1";
                case PriorityTier.Medium: return "Mixed";
                case PriorityTier.High: return "Code3";
                default: return "Code1";
            }
        }
    }
}
