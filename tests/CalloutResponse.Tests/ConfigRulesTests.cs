/*
 * Checks how PrConfig.Load turns Config.ini into settings and how PriorityPhraseLoader reads and
 * writes the priority phrase files, all against real files in the plugin's data folder. Each test
 * starts from a deleted plugins folder, so nothing is on disk unless the test writes it. The
 * config theories write a small ini, load it and compare named properties by reflection. The
 * phrase tests write XML, load it as match specs or as an editable tier map, save, and inspect the
 * XML that Save produces.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CalloutResponse.Core.Configuration;
using CalloutResponse.Core.Matching;
using CalloutResponse.Core.Providers;
using Xunit;

namespace CalloutResponse.Tests
{
    /// <summary>
    /// The rules of Config.ini (PrConfig.Load/Validate) and of ResponseProfiles.xml
    /// (PriorityPhraseLoader), called directly on the game folder's settings files.
    /// </summary>
    public class ConfigRulesTests
    {
        private static readonly string ConfigPath = Path.Combine(PluginSession.DataFolder, "Config.ini");
        private static readonly string ResponseProfilesPath = Path.Combine(PluginSession.DataFolder, "ResponseProfiles.xml");

        /// <summary>
        /// xUnit builds a new instance for every test, so this deletion runs before each one and
        /// removes anything an earlier test left under the plugins folder.
        /// </summary>
        public ConfigRulesTests()
        {
            if (Directory.Exists(PluginSession.PluginsFolder))
            {
                Directory.Delete(PluginSession.PluginsFolder, true);
            }
        }

        [Fact]
        public void LoadWritesConfigWithDefaultsAndReadsBackAValueEditedInTheFile()
        {
            // With no Config.ini present, Load returns the defaults and also writes them out, so
            // the file exists afterwards.
            PrConfig defaults = PrConfig.Load();

            Assert.Equal(450, defaults.RespondRadiusMax);
            string written = File.ReadAllText(ConfigPath);
            Assert.Contains("MenuKey=N", written);
            Assert.Contains("RespondRadiusMax=450", written);
            Assert.Contains("MidMinUnits=4", written);

            // Only the radius maximum is edited in the written text. Reloading shows that Load
            // reads the file back, and RespondRadius follows the new maximum of 800.
            File.WriteAllText(ConfigPath, written.Replace("RespondRadiusMax=450", "RespondRadiusMax=800"));
            PrConfig edited = PrConfig.Load();
            Assert.Equal(800, edited.RespondRadiusMax);
            Assert.Equal(800, edited.RespondRadius);
        }

        /// <summary>
        /// Each row is an ini body and the settings expected after Load. Where two keys feed one
        /// setting, the winner is as follows. [Staging] distances override a [Manual] radius of
        /// 900. MaxUnits beats MaxActiveResponders, and MidMaxUnits replaces MediumMaxUnits.
        /// [General] ReadOutUnits beats [Integration]. [PursuitEscalation] beats [Auto] for the
        /// siren cycle, and [ResponderBehavior] MimicLights beats it for mimic lights. [Providers]
        /// beats [Integration] for the preferred provider.
        /// </summary>
        [Theory]
        // No [Manual] radius: the legacy [Auto] distance is the maximum, the minimum 100 below it, floored at 50.
        [InlineData("[Auto]\nTriggerDistanceMax=120", "RespondRadiusMin=50;RespondRadiusMax=120;RespondRadius=120;AutoTriggerDistanceMax=120")]
        [InlineData("[Manual]\nRespondRadius=900\n[Staging]\nDistanceMin=200\nDistanceMax=500", "RespondRadiusMin=200;RespondRadiusMax=500;RespondRadius=500")]
        [InlineData("[Manual]\nMaxActiveResponders=7", "MaxActiveResponders=7")]
        [InlineData("[Manual]\nMaxActiveResponders=7\nMaxUnits=9", "MaxActiveResponders=9")]
        [InlineData("[Auto]\nMediumMinUnits=1\nMediumMaxUnits=2\nMidMaxUnits=5", "MediumMinUnits=1;MediumMaxUnits=5")]
        [InlineData("[Auto]\nShowNotifications=false\n[Integration]\nReadOutUnits=false\nAutoDismissUnitsOnCalloutEnd=true\n[Units]\nShowVehicleBlips=false\n[Debug]\nDispatchDebug=true",
            "ShowNotifications=False;ReadOutUnits=False;AutoDismissUnitsOnCalloutEnd=True;ShowVehicleBlips=False;DispatchDebug=True")]
        [InlineData("[General]\nReadOutUnits=true\n[Integration]\nReadOutUnits=false", "ReadOutUnits=True")]
        [InlineData("[Auto]\nPursuitEscalationEnabled=false\nPursuitEscalationMinSeconds=45\nPursuitMaxEscalations=2\nAISirenCycleEnabled=true\nBackupMimicLightsEnabled=true",
            "PursuitEscalationEnabled=False;PursuitEscalationMinSeconds=45;PursuitMaxEscalations=2;AISirenCycleEnabled=True;BackupMimicLightsEnabled=True")]
        [InlineData("[Auto]\nAISirenCycleEnabled=true\n[PursuitEscalation]\nAISirenCycle=false\nBackupMimicLights=true\n[ResponderBehavior]\nMimicLights=false",
            "AISirenCycleEnabled=False;BackupMimicLightsEnabled=False")]
        [InlineData("[Integration]\nPreferredProvider=UltimateBackup", "PreferredProvider=UltimateBackup")]
        [InlineData("[Integration]\nPreferredProvider=UltimateBackup\n[Providers]\nPreferredProvider=NativeLspdfr", "PreferredProvider=NativeLspdfr")]
        [InlineData("[Keybinds]\nConfigMenuKey=N\nConfigMenuModifierKey=LControlKey", "ConfigMenuKey=None;ConfigMenuModifierKey=None")]
        [InlineData("[Keybinds]\nConfigMenuKey=F7\nConfigMenuModifierKey=LControlKey", "ConfigMenuKey=F7;ConfigMenuModifierKey=LControlKey")]
        [InlineData("[General]\nLiveReloadEnabled=false\nLiveReloadCheckIntervalMs=5000", "LiveReloadEnabled=True;LiveReloadCheckIntervalMs=1000")]
        public void LegacyKeysAreFallbacksBehindNewerOnes(string configIni, string expectedSettings)
        {
            // Other rows show the following. A lone MaxActiveResponders is read as is. The flags
            // show each section that is read. A ConfigMenuKey of N, the default MenuKey, loads as
            // None together with its modifier, while F7 keeps both. The live reload keys in
            // [General] don't take effect, loading as True and 1000.
            AssertLoadedSettings(configIni, expectedSettings);
        }

        /// <summary>
        /// Each row gives out-of-range values and what they load as. A radius of 10 to 5000 becomes
        /// 50 to 1250. With MaxUnits=3, LowMaxUnits 4 and HighMinUnits 5 both drop to 3, and a
        /// NoPriorityMinUnits of -2 rises to 0. MaxUnits 99 becomes 52.
        /// </summary>
        [Theory]
        // A minimum above the maximum raises the maximum to it.
        [InlineData("[Manual]\nRespondRadiusMin=600\nRespondRadiusMax=400", "RespondRadiusMin=600;RespondRadiusMax=600;RespondRadius=600;AutoTriggerDistanceMin=600")]
        [InlineData("[Manual]\nRespondRadiusMin=10\nRespondRadiusMax=5000", "RespondRadiusMin=50;RespondRadiusMax=1250")]
        // Tier ranges are capped by the unit cap, each maximum kept at or above its minimum.
        [InlineData("[Manual]\nMaxUnits=3\n[Auto]\nLowMinUnits=2\nLowMaxUnits=4\nHighMinUnits=5\nNoPriorityMinUnits=-2",
            "MaxActiveResponders=3;LowMinUnits=2;LowMaxUnits=3;HighMinUnits=3;HighMaxUnits=3;NoPriorityMinUnits=0;NoPriorityMaxUnits=0")]
        [InlineData("[Manual]\nMaxUnits=99\nDelayBetweenUnitsMs=-5\n[Auto]\nDelayBetweenUnitsMs=0", "MaxActiveResponders=52;ManualDelayBetweenUnitsMs=0;AutoDelayBetweenUnitsMs=250")]
        [InlineData("[PursuitEscalation]\nMinSeconds=700\nMaxSeconds=200\nMaxEscalations=30", "PursuitEscalationMinSeconds=600;PursuitEscalationMaxSeconds=600;PursuitMaxEscalations=24")]
        [InlineData("[ResponderBehavior]\nScanRadius=10\n[PatrolMix]\nGeneralStatePercent=150\nPursuitStatePercent=-10",
            "GlobalResponderBehaviorScanRadius=75;GeneralPatrolStatePercent=100;PursuitPatrolStatePercent=0")]
        [InlineData("[Staging]\nNearbyFacilityIgnoreRadius=300\nBlipRadius=1\nMinimumHoldSeconds=9999\nSafetyReleaseDistance=0",
            "StagingNearbyFacilityIgnoreRadius=0;StagingBlipRadius=10;StagingMinimumHoldSeconds=600;StagingSafetyReleaseDistance=25")]
        public void LoadedValuesAreClampedIntoRange(string configIni, string expectedSettings)
        {
            // A negative manual unit delay loads as 0, but an auto delay of 0 loads as 250, so the
            // two delays have different lower bounds. Escalation seconds of 700 and 200 both end
            // at 600, and 30 escalations at 24. A scan radius of 10 rises to 75, and patrol
            // percentages are held within 0 to 100. A staging blip radius of 1 becomes 10, a 9999
            // s hold becomes 600, and a zero safety release distance becomes 25.
            AssertLoadedSettings(configIni, expectedSettings);
        }

        [Fact]
        public void LegacyPhraseFileIsReadAndSavedInTheResponseProfilesFormat()
        {
            // With no ResponseProfiles.xml on disk, the loader reads the phrase file in the legacy
            // PriorityResponse folder.
            string legacyFolder = Path.Combine(PluginSession.PluginsFolder, "PriorityResponse");
            Directory.CreateDirectory(legacyFolder);
            File.WriteAllText(Path.Combine(legacyFolder, "PriorityResponse.CalloutPriorities.xml"),
                "<CalloutPriorities>" +
                "<Priority tier=\"High\"><Phrase> Bank Job </Phrase><Phrase>bank job</Phrase><Phrase>  </Phrase></Priority>" +
                "<Priority tier=\"no priority\"><Phrase>parking</Phrase></Priority>" +
                "<Priority tier=\"Urgent\"><Phrase>meteor</Phrase></Priority>" +
                "</CalloutPriorities>");

            // Phrases are trimmed and the blank one is dropped. "bank job" is dropped as a
            // case-insensitive repeat of "Bank Job". The tier "no priority" maps to NoPriority,
            // and an unrecognised tier is kept as Unknown.
            Assert.Equal(new[] { "High:Bank Job", "NoPriority:parking", "Unknown:meteor" }, Describe(PriorityPhraseLoader.LoadProfileMatches()));
            Dictionary<PriorityTier, List<string>> editable = PriorityPhraseLoader.LoadEditable();
            // The editable map has the four real tiers in ascending order, with empty lists where
            // the file had none, and no Unknown entry.
            Assert.Equal(new[] { PriorityTier.NoPriority, PriorityTier.Low, PriorityTier.Medium, PriorityTier.High }, editable.Keys.ToArray());
            Assert.Empty(editable[PriorityTier.Low]);

            PriorityPhraseLoader.Save(editable);
            XElement root = XDocument.Load(ResponseProfilesPath).Root;
            Assert.Equal("ResponseProfiles", root.Name.LocalName);
            Assert.Equal(new[] { "No", "Low", "Medium", "High" }, root.Elements("ResponseProfile").Select(profile => (string)profile.Attribute("id")).ToArray());
            XElement high = root.Elements("ResponseProfile").Last();
            // A newly written High profile gets PatrolCountMin 4 and ResponseCode Code3.
            Assert.Equal("4", (string)high.Attribute("PatrolCountMin"));
            Assert.Equal("Code3", (string)high.Attribute("ResponseCode"));
            // The legacy file is still on disk, yet the reload shows only what Save wrote, so
            // ResponseProfiles.xml takes precedence. The meteor phrase is gone because the
            // editable map had no Unknown tier to carry it.
            Assert.Equal(new[] { "NoPriority:parking", "High:Bank Job" }, Describe(PriorityPhraseLoader.LoadProfileMatches()));
        }

        [Fact]
        public void ProfileMatchesReadTextCountsAndFlagsUnderTheirAliases()
        {
            Directory.CreateDirectory(PluginSession.DataFolder);
            File.WriteAllText(ResponseProfilesPath,
                "<ResponseProfiles>" +
                "<ResponseProfile id=\"High\"><TitleMatches>" +
                "<Match Text=\" Bank Job \" EMS=\"2\" SWAT=\"1\" Fire=\"-3\" Roadblocks=\"yes\" AllowStaging=\"off\" Category=\"Robbery\" />" +
                "<Match>Hostage</Match>" +
                "<Match Text=\"bank job\" Swat=\"5\" />" +
                "</TitleMatches></ResponseProfile>" +
                "<ResponseProfile id=\"No Priority\"><Match Text=\"parking\" Coroner=\"many\" CoronerCount=\"1\" AmbientBackup=\"active\" /></ResponseProfile>" +
                "<ResponseProfile id=\"Urgent\"><Match Text=\"meteor\" /></ResponseProfile>" +
                "</ResponseProfiles>");

            List<ResponseProfileMatchSpec> matches = PriorityPhraseLoader.LoadProfileMatches();

            // Match text comes from a Text attribute or from the element's own text and is
            // trimmed. A Match directly under a profile is read as well as one inside
            // TitleMatches. The second "bank job" is a repeat and is ignored, so the first entry's
            // counts stand. The Urgent profile's phrase is not listed at all.
            Assert.Equal(new[] { "High:Bank Job", "High:Hostage", "NoPriority:parking" }, Describe(matches));
            ResponseProfileMatchSpec bankJob = matches[0];
            // EMS and SWAT are read as the ambulance and SWAT counts, and a negative Fire count is
            // raised to 0. "yes" and "off" read as true and false.
            Assert.Equal(new[] { 2, 1, 0 }, new[] { bankJob.AmbulanceCount, bankJob.SwatCount, bankJob.FireCount });
            Assert.True(bankJob.AllowRoadblocks);
            Assert.False(bankJob.AllowStaging);
            Assert.Equal("Robbery", bankJob.Category);
            // "many" is not a number, so CoronerCount supplies the count; "active" reads as true.
            Assert.Equal(1, matches[2].CoronerCount);
            Assert.True(matches[2].AllowAmbientBackup);
        }

        [Fact]
        public void SavingPhrasesKeepsExistingCountsAndProfileSettingsAndDropsRemovedPhrases()
        {
            Directory.CreateDirectory(PluginSession.DataFolder);
            File.WriteAllText(ResponseProfilesPath,
                "<ResponseProfiles>" +
                "<ResponseProfile id=\"High\" PatrolCountMin=\"7\" ResponseCode=\"Code2\"><TitleMatches>" +
                "<Match Text=\"Bank Job\" Swat=\"2\" /><Match Text=\"old phrase\" Fire=\"1\" />" +
                "</TitleMatches></ResponseProfile>" +
                "<ResponseProfile id=\"Medium\"><TitleMatches><Match Text=\"vehicle fire\" Fire=\"2\" /></TitleMatches></ResponseProfile>" +
                "</ResponseProfiles>");

            PriorityPhraseLoader.Save(new Dictionary<PriorityTier, List<string>>
            {
                { PriorityTier.High, new List<string> { "bank job", "new one", " ", "NEW ONE" } },
                { PriorityTier.Medium, new List<string> { "vehicle fire" } }
            });

            XElement root = XDocument.Load(ResponseProfilesPath).Root;
            XElement high = root.Elements("ResponseProfile").Single(profile => (string)profile.Attribute("id") == "High");
            // Attributes already set on the High profile survive the save.
            Assert.Equal(new[] { "7", "6", "Code2" }, new[] { "PatrolCountMin", "PatrolCountMax", "ResponseCode" }.Select(name => (string)high.Attribute(name)).ToArray());
            // "bank job" inherits Swat=2 from the existing "Bank Job" entry but is written in the
            // new casing, and "new one" gets no counts. The blank entry and the repeated "NEW ONE"
            // are not written, and "old phrase" is removed.
            Assert.Equal(new[] { "bank job|2", "new one|" }, high.Descendants("Match").Select(match => (string)match.Attribute("Text") + "|" + (string)match.Attribute("Swat")).ToArray());
            XElement medium = root.Elements("ResponseProfile").Single(profile => (string)profile.Attribute("id") == "Medium");
            Assert.Equal("2", (string)medium.Descendants("Match").Single().Attribute("Fire"));
            // Low is in neither the file nor the map but is still written, with PatrolCountMin 2
            // and no matches.
            XElement low = root.Elements("ResponseProfile").Single(profile => (string)profile.Attribute("id") == "Low");
            Assert.Equal("2", (string)low.Attribute("PatrolCountMin"));
            Assert.Empty(low.Descendants("Match"));
        }

        private static void AssertLoadedSettings(string configIni, string expectedSettings)
        {
            Directory.CreateDirectory(PluginSession.DataFolder);
            File.WriteAllText(ConfigPath, configIni);
            PrConfig config = PrConfig.Load();
            // Each expected pair is Name=Value. The name must be a public PrConfig property, and
            // the value is compared with its ToString, so booleans read True or False.
            foreach (string[] setting in expectedSettings.Split(';').Select(pair => pair.Split('=')))
            {
                object value = typeof(PrConfig).GetProperty(setting[0]).GetValue(config);
                Assert.True(setting[1] == value.ToString(), setting[0] + " is " + value + ", expected " + setting[1]);
            }
        }

        private static string[] Describe(IEnumerable<ResponseProfileMatchSpec> matches)
        {
            // Tier and text are joined so that whole lists, order included, compare in one
            // Assert.Equal.
            return matches.Select(match => match.Tier + ":" + match.Text).ToArray();
        }
    }
}
