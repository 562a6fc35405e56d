/*
 * Checks the priority matcher against a fixed phrase table, and the dispatch helpers on
 * EntryPoint. Those helpers decide where each unit goes around a scene, how Code 3 shortens the
 * delay between units, how manual dispatch announcements merge into one notification, and how
 * callsigns are built from CallsignRules.ini. Pure helpers are called directly. The delay,
 * announcement and callsign tests run inside a PluginSession, so the loaded config and the host's
 * notify, scanner and log output are in play.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Matching;
using CalloutResponse.Core.Providers;
using Rage;
using Xunit;

namespace CalloutResponse.Tests
{
    /// <summary>
    /// The rules under manual dispatch and callout matching: priority matching, dispatch point
    /// spread, inter-unit delay, announcement batching and callsign rules.
    /// </summary>
    public class DispatchRulesTests
    {
        /// <summary>
        /// Phrases overlap across tiers: robbery is Low while armed robbery is High, and traffic
        /// accident is Medium while hostage is High.
        /// </summary>
        private static readonly Dictionary<PriorityTier, List<string>> Phrases = new Dictionary<PriorityTier, List<string>>
        {
            { PriorityTier.NoPriority, new List<string> { "traffic stop" } },
            { PriorityTier.Low, new List<string> { "robbery", "bank robbery" } },
            { PriorityTier.Medium, new List<string> { "shots fired", "traffic accident" } },
            { PriorityTier.High, new List<string> { "hostage", "armed robbery" } }
        };

        /// <summary>
        /// A higher tier beats a longer phrase: "Hostage taken after a traffic accident" is High
        /// through hostage. Within one tier the longest hit wins, so "Bank robbery reported" gives
        /// bank robbery rather than robbery. Unmatched text gives Unknown with a null phrase.
        /// </summary>
        [Theory]
        [InlineData("Armed robbery at the store", "High", "armed robbery")]
        [InlineData("Hostage taken after a traffic accident", "High", "hostage")]
        [InlineData("Robbery with shots fired", "Medium", "shots fired")]
        [InlineData("Bank robbery reported", "Low", "bank robbery")]
        [InlineData("Traffic stop on the highway", "NoPriority", "traffic stop")]
        [InlineData("Noise complaint", "Unknown", null)]
        public void MatcherTakesHighestTierThenLongestPhrase(string calloutText, string expectedTier, string expectedPhrase)
        {
            PriorityMatchResult result = PriorityMatcher.Match(calloutText, Phrases);
            Assert.Equal(expectedTier, result.Tier.ToString());
            Assert.Equal(expectedPhrase, result.Phrase);
        }

        /// <summary>
        /// Phrase words must appear in order, as whole tokens or at word starts. "fight" matches
        /// Fighting, but "gun" does not match inside begun, while the longer "jacking" matches
        /// inside Carjacking. A repeated word needs a repeated token. Camel case and runs of
        /// capitals split into words, and underscores, hyphens and dots separate words.
        /// </summary>
        [Theory]
        [InlineData("Shots were fired", "shots fired", true)]
        [InlineData("Fired shots", "shots fired", false)]
        [InlineData("Shots", "shots shots", false)]
        [InlineData("Fighting in the street", "fight", true)]
        [InlineData("It has begun", "gun", false)]
        [InlineData("Carjacking reported", "jacking", true)]
        [InlineData("ShotsFired", "shots fired", true)]
        [InlineData("DUIStop", "dui stop", true)]
        [InlineData("Man_with-a.gun", "man with a gun", true)]
        public void PhraseTokensMatchInOrderAtWordStartsOrInsideWhenLong(string calloutText, string phrase, bool expectedMatch)
        {
            var phrases = new Dictionary<PriorityTier, List<string>> { { PriorityTier.High, new List<string> { phrase } } };
            Assert.Equal(expectedMatch, PriorityMatcher.Match(calloutText, phrases).IsMatch);
        }

        [Theory]
        [InlineData(0, false, 0f, 0f)]
        [InlineData(2, false, 7f, 12.124f)]
        [InlineData(8, false, 10f, 17.321f)]
        [InlineData(7, true, 16f, 0f)]
        public void DispatchPointsSpreadOnRingsOfSixAroundTheScene(int slotIndex, bool isPursuit, float expectedOffsetX, float expectedOffsetY)
        {
            // Slot 2 lies 14 m out at 60 degrees, giving (7, 12.124). Slot 8, six slots later,
            // sits at the same angle 20 m out, giving (10, 17.321). Pursuit slot 7 sits 16 m along
            // +X. Height is kept, and a zero scene gives back zero.
            var scene = new Vector3(100f, 50f, 3f);
            Vector3 target = EntryPoint.GetStaggeredDispatchTarget(scene, slotIndex, isPursuit);
            Assert.Equal(expectedOffsetX, target.X - scene.X, 2);
            Assert.Equal(expectedOffsetY, target.Y - scene.Y, 2);
            Assert.Equal(scene.Z, target.Z);
            Assert.Equal(Vector3.Zero, EntryPoint.GetStaggeredDispatchTarget(Vector3.Zero, slotIndex, isPursuit));
        }

        [Theory]
        [InlineData(150, 2000, 112, 1600)]
        [InlineData(120, 800, 100, 750)]
        public void Code3ShortensInterUnitDelayDownToAFloor(int manualDelayMs, int autoDelayMs, int expectedManualCode3Ms, int expectedAutoCode3Ms)
        {
            // Codes 1 and 2 return the configured delay unchanged. Code 3 cuts 150 to 112 and 2000
            // to 1600, but in the second row it stops at 100 and 750, the floors in the test name.
            using (new PluginSession("[Manual]\nDelayBetweenUnitsMs=" + manualDelayMs + "\n[Auto]\nEnabled=false\nDelayBetweenUnitsMs=" + autoDelayMs + "\n"))
            {
                Assert.Equal(manualDelayMs, EntryPoint.GetRecommendedInterUnitDelayMs(ManualRequestCode.Code1, true));
                Assert.Equal(autoDelayMs, EntryPoint.GetRecommendedInterUnitDelayMs(ManualRequestCode.Code2, false));
                Assert.Equal(expectedManualCode3Ms, EntryPoint.GetRecommendedInterUnitDelayMs(ManualRequestCode.Code3, true));
                Assert.Equal(expectedAutoCode3Ms, EntryPoint.GetRecommendedInterUnitDelayMs(ManualRequestCode.Code3, false));
            }
        }

        [Fact]
        public void AnnouncementsWithin650MsMergeKeepingHighestCodeAndPursuitThenStartAfresh()
        {
            using (new PluginSession("[Auto]\nEnabled=false\n"))
            {
                // A Code 1 patrol and, 300 later, a Code 3 ambulance in pursuit fall within one
                // 650 ms window. They give one notification with the merged count, pursuit wording
                // and Code 3 scanner line, and the log lists both callsigns.
                EntryPoint.QueueManualDispatchAnnouncement(ResponseUnitKind.Patrol, ManualRequestCode.Code1, false);
                RageHost.Run(300);
                EntryPoint.QueueManualDispatchAnnouncement(ResponseUnitKind.Ambulance, ManualRequestCode.Code3, true);
                PluginSession.WaitFor("[notify] ~b~Callout Response~s~~n~Dispatch: 2 units to the pursuit.", 2000);
                PluginSession.WaitFor("[scanner] ASSISTANCE_REQUIRED_01 UNITS_RESPOND_CODE_03_01");
                Assert.Contains(RageHost.Output, line => Regex.IsMatch(line, @"^\[log\] \[CalloutResponse\] Dispatch: Pursuit units assigned:~n~[1-9]-[A-Z]+-\d\d~n~[A-Z]+-\d+$"));

                // After that batch has gone out, a new request starts a fresh batch with its own
                // count and code.
                EntryPoint.QueueManualDispatchAnnouncement(ResponseUnitKind.Swat, ManualRequestCode.Code1, false);
                PluginSession.WaitFor("[notify] ~b~Callout Response~s~~n~Dispatch: 1 unit en route.", 2000);
                PluginSession.WaitFor("[scanner] ASSISTANCE_REQUIRED_01 UNITS_RESPOND_CODE_01_01");
                Assert.Equal(2, RageHost.Output.Count(line => line.StartsWith("[notify] ~b~Callout Response~s~~n~Dispatch:")));
            }
        }

        [Fact]
        public void AnnouncementWithoutUnitReadoutIsAShortSummary()
        {
            // With ReadOutUnits off, two requests still merge into one short count, and no scanner
            // line or callsign list is produced.
            using (new PluginSession("[Auto]\nEnabled=false\n[General]\nReadOutUnits=false\n"))
            {
                EntryPoint.QueueManualDispatchAnnouncement(ResponseUnitKind.Patrol, ManualRequestCode.Code3, false);
                EntryPoint.QueueManualDispatchAnnouncement(ResponseUnitKind.Swat, ManualRequestCode.Code3, false);
                PluginSession.WaitFor("[notify] ~b~Callout Response~s~~n~Backup sent: 2.", 2000);
                RageHost.Run(100);
                Assert.DoesNotContain(RageHost.Output, line => line.StartsWith("[scanner]") || line.Contains("units assigned"));
            }
        }

        /// <summary>
        /// Without a rules file, a default containing Swat=NORA is written, patrol words are never
        /// NORA, and the ambulance prefix is EMS. With the given file, X-RAY is never used and
        /// baker is upper-cased. The empty Swat pool falls back to NORA, and Medic becomes MEDIC.
        /// </summary>
        [Theory]
        [InlineData(null, "(?!NORA-)[A-Z]+", "EMS")]
        [InlineData("[WordPools]\nPatrol=X-RAY, baker\nSwat=\n[ServicePrefixes]\nAmbulance=Medic\n", "BAKER", "MEDIC")]
        public void CallsignRulesFileIsWrittenWhenMissingAndItsPoolsAreUsed(string rulesFileText, string expectedPatrolWord, string expectedAmbulancePrefix)
        {
            using (new PluginSession("[Auto]\nEnabled=false\n"))
            {
                string rulesPath = Path.Combine(PluginSession.DataFolder, "CallsignRules.ini");
                if (rulesFileText != null)
                {
                    File.WriteAllText(rulesPath, rulesFileText);
                }

                EntryPoint.ReloadConfig();
                // An existing rules file is left as written.
                Assert.Contains(rulesFileText ?? "Swat=NORA", File.ReadAllText(rulesPath));
                // Thirty names per kind are checked. Patrol and SWAT numbers run from 10 to 24,
                // and ambulance numbers from 1 to 16.
                for (int i = 0; i < 30; i++)
                {
                    Assert.Matches("^[1-9]-" + expectedPatrolWord + @"-(1\d|2[0-4])$", EntryPoint.GenerateManagedUnitDisplayName(ResponseUnitKind.Patrol));
                    Assert.Matches(@"^[1-9]-NORA-(1\d|2[0-4])$", EntryPoint.GenerateManagedUnitDisplayName(ResponseUnitKind.Swat));
                    Assert.Matches("^" + expectedAmbulancePrefix + "-([1-9]|1[0-6])$", EntryPoint.GenerateManagedUnitDisplayName(ResponseUnitKind.Ambulance));
                }
            }
        }

        [Fact]
        public void CallsignRulesOnDiskAreUsedFromTheStart()
        {
            if (Directory.Exists(PluginSession.PluginsFolder))
            {
                Directory.Delete(PluginSession.PluginsFolder, true);
            }

            Directory.CreateDirectory(PluginSession.DataFolder);
            File.WriteAllText(Path.Combine(PluginSession.DataFolder, "CallsignRules.ini"), "[WordPools]\nPatrol=ZULU\n");
            // The rules file is on disk before the session starts and keepPluginsFolder is set, so
            // ZULU is used without a ReloadConfig.
            using (new PluginSession("[Auto]\nEnabled=false\n", keepPluginsFolder: true))
            {
                Assert.Matches(@"^[1-9]-ZULU-\d\d$", EntryPoint.GenerateManagedUnitDisplayName(ResponseUnitKind.Patrol));
            }
        }
    }
}
