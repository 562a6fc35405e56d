/*
 * Picks the priority profile whose phrase best fits a callout's text. Match turns the source into
 * lowercase word tokens, then walks the tiers from High down to NoPriority. Within the first tier
 * that has any hit, it returns the hit with the longest normalized phrase, copying its category,
 * its unit counts (clamped at zero) and its flags. A phrase hits when its tokens appear in the
 * source in the same order, with gaps allowed. The dictionary overload only flattens its lists
 * into bare specs and reuses the same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CalloutResponse.Core.Providers;

namespace CalloutResponse.Core.Matching
{
    /// <summary>
    /// One candidate phrase with the tier and response package it stands for; a spec left at Tier
    /// Unknown can never match, because Unknown is not in the evaluation order.
    /// </summary>
    internal sealed class ResponseProfileMatchSpec
    {
        public string Text { get; set; }
        public PriorityTier Tier { get; set; } = PriorityTier.Unknown;
        public string Category { get; set; }
        public int AmbulanceCount { get; set; }
        public int FireCount { get; set; }
        public int CoronerCount { get; set; }
        public int SwatCount { get; set; }
        public bool AllowRoadblocks { get; set; }
        public bool AllowAmbientBackup { get; set; }
        public bool AllowStaging { get; set; }
    }

    internal sealed class PriorityMatchResult
    {
        public PriorityTier Tier { get; set; } = PriorityTier.Unknown;
        public string Phrase { get; set; }
        public string Category { get; set; }
        public int AmbulanceCount { get; set; }
        public int FireCount { get; set; }
        public int CoronerCount { get; set; }
        public int SwatCount { get; set; }
        public bool AllowRoadblocks { get; set; }
        public bool AllowAmbientBackup { get; set; }
        public bool AllowStaging { get; set; }

        /// <summary>
        /// Builds a fresh instance on every read, so a caller that edits the returned object does
        /// not change what later callers get.
        /// </summary>
        public static PriorityMatchResult Unknown
        {
            get { return new PriorityMatchResult(); }
        }

        /// <summary>
        /// Every failed Match path returns the Unknown default, so this is the hit test.
        /// </summary>
        public bool IsMatch
        {
            get { return Tier != PriorityTier.Unknown; }
        }
    }

    internal static class PriorityMatcher
    {
        /// <summary>
        /// Fixed tier ranking: a Low phrase is only considered when no High or Medium phrase hit,
        /// however long the lower-tier phrase is.
        /// </summary>
        private static readonly PriorityTier[] EvaluationOrder =
        {
            PriorityTier.High,
            PriorityTier.Medium,
            PriorityTier.Low,
            PriorityTier.NoPriority
        };

        public static PriorityMatchResult Match(string sourceText, IReadOnlyList<ResponseProfileMatchSpec> matches)
        {
            if (string.IsNullOrWhiteSpace(sourceText) || matches == null || matches.Count == 0)
            {
                return PriorityMatchResult.Unknown;
            }

            string normalizedSource = Normalize(sourceText);
            string[] sourceTokens = Tokenize(normalizedSource);

            foreach (PriorityTier tier in EvaluationOrder)
            {
                // OrderByDescending is stable, so on equal length the earlier spec wins. Example:
                // with 'shots fired' and 'shots' both in High and source 'Shots were fired', both
                // hit and 'shots fired' (11 chars) beats 'shots' (5).
                ResponseProfileMatchSpec match = matches
                    .Where(m => m != null && m.Tier == tier && IsPhraseMatch(sourceTokens, Normalize(m.Text)))
                    .OrderByDescending(m => Normalize(m.Text).Length)
                    .FirstOrDefault();

                if (match != null && !string.IsNullOrWhiteSpace(match.Text))
                {
                    return new PriorityMatchResult
                    {
                        Tier = match.Tier,
                        Phrase = match.Text,
                        Category = match.Category,
                        AmbulanceCount = Math.Max(0, match.AmbulanceCount),
                        FireCount = Math.Max(0, match.FireCount),
                        CoronerCount = Math.Max(0, match.CoronerCount),
                        SwatCount = Math.Max(0, match.SwatCount),
                        AllowRoadblocks = match.AllowRoadblocks,
                        AllowAmbientBackup = match.AllowAmbientBackup,
                        AllowStaging = match.AllowStaging
                    };
                }
            }

            return PriorityMatchResult.Unknown;
        }

        /// <summary>
        /// Specs built here carry only Tier and Text, so results always have zero unit counts, no
        /// category and all flags false. A null list for a tier is skipped, and a null or blank
        /// text inside a list is later rejected by IsPhraseMatch.
        /// </summary>
        public static PriorityMatchResult Match(string sourceText, IReadOnlyDictionary<PriorityTier, List<string>> priorities)
        {
            if (priorities == null)
            {
                return PriorityMatchResult.Unknown;
            }

            List<ResponseProfileMatchSpec> matches = new List<ResponseProfileMatchSpec>();
            foreach (KeyValuePair<PriorityTier, List<string>> entry in priorities)
            {
                foreach (string value in entry.Value ?? new List<string>())
                {
                    matches.Add(new ResponseProfileMatchSpec
                    {
                        Tier = entry.Key,
                        Text = value
                    });
                }
            }

            return Match(sourceText, matches);
        }

        private static bool IsPhraseMatch(string[] sourceTokens, string normalizedPhrase)
        {
            // A phrase that is blank or becomes blank after normalization, such as '!!!', never
            // matches, so a stray empty entry cannot hit every source.
            if (string.IsNullOrWhiteSpace(normalizedPhrase))
            {
                return false;
            }

            string[] phraseTokens = Tokenize(normalizedPhrase);
            if (phraseTokens.Length == 0 || sourceTokens.Length == 0)
            {
                return false;
            }

            return ContainsOrderedTokenSequence(sourceTokens, phraseTokens);
        }

        /// <summary>
        /// Greedy in-order scan: the source cursor only moves forward and is shared across phrase
        /// tokens, so words in between are skipped. Example: 'man gun' against 'man with a gun'
        /// matches at indexes 0 and 3, while 'gun man' fails because no 'man' follows 'gun'.
        /// </summary>
        private static bool ContainsOrderedTokenSequence(string[] sourceTokens, string[] phraseTokens)
        {
            int sourceIndex = 0;

            for (int phraseIndex = 0; phraseIndex < phraseTokens.Length; phraseIndex++)
            {
                string phraseToken = phraseTokens[phraseIndex];
                bool matched = false;

                while (sourceIndex < sourceTokens.Length)
                {
                    // The post-increment moves past the matched token, so one source token cannot
                    // satisfy two phrase tokens.
                    string sourceToken = sourceTokens[sourceIndex++];

                    if (TokenMatches(sourceToken, phraseToken))
                    {
                        matched = true;
                        break;
                    }
                }

                if (!matched)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool TokenMatches(string sourceToken, string phraseToken)
        {
            if (string.Equals(sourceToken, phraseToken, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Allow lightweight prefix growth such as fight -> fighting.
            if (sourceToken.StartsWith(phraseToken, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Allow longer phrase tokens found anywhere inside a source token.
            if (phraseToken.Length >= 4 && sourceToken.Contains(phraseToken))
            {
                return true;
            }

            return false;
        }

        private static string[] Tokenize(string value)
        {
            // Normalizes first, so this works on raw or already normalized text.
            return Normalize(value).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Normalize(string value)
        {
            string text = value ?? string.Empty;

            // Case boundaries are split before lowercasing erases them: 'ShotsFired' becomes
            // 'Shots Fired', and the second pattern turns 'DUIStop' into 'DUI Stop'.
            text = Regex.Replace(text, "([a-z0-9])([A-Z])", "$1 $2");
            text = Regex.Replace(text, "([A-Z]+)([A-Z][a-z])", "$1 $2");
            text = text.Replace('_', ' ').Replace('-', ' ');

            string lower = text.ToLowerInvariant();
            // Punctuation becomes a space, then runs are collapsed and trimmed, e.g. 'Shots-fired,
            // armed!' ends as 'shots fired armed'.
            lower = Regex.Replace(lower, "[^a-z0-9\\s]", " ");
            lower = Regex.Replace(lower, "\\s+", " ").Trim();

            return lower;
        }
    }
}
