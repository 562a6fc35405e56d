/*
 * Holds a mutable record of the current callout: its text, dispatch location, phrase-match outcome
 * (tier, phrase, category, responder counts, permission flags) and active provider. It can also
 * render itself as one summary line for a menu. Properties are plain setters with no validation;
 * only MatchedPriority starts at a non-default value (Unknown).
 */
using Rage;
using CalloutResponse.Core.Providers;

namespace CalloutResponse.Core.Incidents
{
    internal sealed class IncidentSnapshot
    {
        public bool HasAcceptedCallout { get; set; }
        public string CalloutName { get; set; }
        public string FriendlyName { get; set; }
        public string CalloutMessage { get; set; }
        public string CalloutAdvisory { get; set; }
        public string SourceText { get; set; }

        public Vector3 DispatchPosition { get; set; }
        /// <summary>
        /// Vector3 is a value type and cannot be null, so this flag is what tells an unset position
        /// apart from a real one at the origin.
        /// </summary>
        public bool HasDispatchPosition { get; set; }

        public PriorityTier MatchedPriority { get; set; } = PriorityTier.Unknown;
        public string MatchedPhrase { get; set; }
        public string MatchedCategory { get; set; }
        public int MatchedAmbulanceCount { get; set; }
        public int MatchedFireCount { get; set; }
        public int MatchedCoronerCount { get; set; }
        public int MatchedSwatCount { get; set; }
        public bool AllowRoadblocks { get; set; }
        public bool AllowAmbientBackup { get; set; }
        public bool AllowStaging { get; set; }

        public ProviderKind ActiveProvider { get; set; }
        public string ActiveProviderName { get; set; }

        public string ResponderSummary { get; set; }

        public string BuildMenuSnapshot()
        {
            // Blank or whitespace values print as "None", and the responder summary as "0". The
            // callout name prefers FriendlyName, then CalloutName; for example, FriendlyName ""
            // with CalloutName "Pursuit" gives "Callout=Pursuit".
            return string.Format("Callout={0} | Priority={1} | Phrase={2} | Category={3} | Provider={4} | Responders={5}",
                string.IsNullOrWhiteSpace(FriendlyName) ? (string.IsNullOrWhiteSpace(CalloutName) ? "None" : CalloutName) : FriendlyName,
                MatchedPriority,
                string.IsNullOrWhiteSpace(MatchedPhrase) ? "None" : MatchedPhrase,
                string.IsNullOrWhiteSpace(MatchedCategory) ? "None" : MatchedCategory,
                string.IsNullOrWhiteSpace(ActiveProviderName) ? "None" : ActiveProviderName,
                string.IsNullOrWhiteSpace(ResponderSummary) ? "0" : ResponderSummary);
        }
    }
}
