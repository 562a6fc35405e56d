/*
 * Drives the settings menu as a player would, within a PluginSession: console commands, hotkeys,
 * menu keys and typed lines. Results are read from printed "[menu]" lines, notify notices and the
 * live EntryPoint.Config or ActiveProvider. Keys move the cursor relative to its position, so
 * every path depends on item order. Waiting for a highlighted "> " line confirms where the cursor
 * is before acting. Unsaved edits add " *" to the Settings subtitle, and Save or Reload clear it.
 * Saving writes Config.ini and ResponseProfiles.xml in the data folder.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Providers;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace CalloutResponse.Tests
{
    /// <summary>
    /// The settings menu driven as a player does: console commands, its hotkey, menu keys and the
    /// on-screen keyboard. Root items: General, Keybinds, Backup Settings, Save to Data, Reload from Data.
    /// </summary>
    public class SettingsMenuTests
    {
        /// <summary>
        /// Written before a reload to seed profiles, and parsed after a save to check what was
        /// written.
        /// </summary>
        private static readonly string ResponseProfilesPath = Path.Combine(PluginSession.DataFolder, "ResponseProfiles.xml");

        [Fact]
        public void ConsoleCommandsEachOpenTheSettingsMenuAndCloseItWhenOpen()
        {
            using (new PluginSession())
            {
                // Runs both orders, so each command is shown both opening and closing the menu.
                foreach (string[] openThenClose in new[] { new[] { "CRConfig", "CalloutConfig" }, new[] { "CalloutConfig", "CRConfig" } })
                {
                    // Clears output so that WaitFor cannot match lines left from the previous
                    // pass.
                    RageHost.ClearOutput();
                    Assert.True(RageHost.RunConsoleCommand(openThenClose[0]));
                    PluginSession.WaitFor("[menu] > General");
                    Assert.True(RageHost.RunConsoleCommand(openThenClose[1]));
                    PluginSession.WaitFor("[menu] (menu closed)");
                }
            }
        }

        [Fact]
        public void HotkeyOpensSettingsWhereSubMenusShowValuesAndEditsAreMarkedAndSaved()
        {
            const string configIni = "[Keybinds]\nConfigMenuKey=F7\nConfigMenuModifierKey=LShiftKey\n[Manual]\nRespondRadiusMin=300\nRespondRadiusMax=700\n";
            using (new PluginSession(configIni))
            {
                RageHost.Press(Keys.F7);
                RageHost.Run(100);
                // A hotkey with a modifier must not fire on its bare key.
                Assert.False(PluginSession.Printed("[menu]"), "F7 without its modifier opened the menu");

                PressWithModifier(Keys.LShiftKey, Keys.F7);
                // The Backup Settings root row shows the radius range as its value, here 300-700m.
                PluginSession.WaitFor("[menu]   Backup Settings  300-700m");

                // From General, two Downs reach Backup Settings, the third root item.
                PressKeys(Keys.Down, Keys.Down, Keys.Enter);
                PluginSession.WaitFor("[menu] > Callout Response Distance Min  < 300 >");
                Assert.True(PluginSession.Printed("[menu]   Callout Response Distance Max  < 700 >"));
                // Right steps the value by one, 300 to 301, and applies it to the config at once.
                PressKeys(Keys.Right);
                PluginSession.WaitFor("[menu] > Callout Response Distance Min  < 301 >");
                Assert.Equal(301, EntryPoint.Config.RespondRadiusMin);

                // Escape returns to the root on Backup Settings, and two Ups reach General. Eight
                // Downs then reach Dispatch Debug.
                PressKeys(Keys.Escape, Keys.Up, Keys.Up, Keys.Enter);
                PressKeys(Enumerable.Repeat(Keys.Down, 8).ToArray());
                PluginSession.WaitFor("[menu] > Dispatch Debug  [ ]");
                PressKeys(Keys.Enter);
                PluginSession.WaitFor("[menu] > Dispatch Debug  [x]");
                Assert.True(EntryPoint.Config.DispatchDebug);

                PressKeys(Keys.Escape);
                Assert.Equal("Settings *", LastDrawnSubtitle());
                // Escape left the cursor on General, so three Downs reach Save to Data.
                PressKeys(Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
                PluginSession.WaitFor("Callout Response data saved.");
                Assert.Equal("Settings", LastDrawnSubtitle());

                string savedIni = File.ReadAllText(Path.Combine(PluginSession.DataFolder, "Config.ini"));
                Assert.Contains("RespondRadiusMin=301", savedIni);
                // Booleans are saved in .NET's bool text form, "True".
                Assert.Contains("DispatchDebug=True", savedIni);
                Assert.Equal(301, EntryPoint.Config.RespondRadiusMin);
                Assert.True(EntryPoint.Config.DispatchDebug);
            }
        }

        [Fact]
        public void TypedNumberIsAppliedWhileTextAndOutOfRangeAreRefusedAndBlankCancels()
        {
            using (new PluginSession())
            {
                OpenSettingsByConsole();
                PressKeys(Keys.Down, Keys.Down, Keys.Enter, Keys.Enter);
                // The prompt states the allowed range, here 50 to 1250.
                PluginSession.WaitFor("[help] Enter Callout Response Distance Min (50-1250).");
                Assert.True(RageHost.IsKeyboardOpen);

                // A refused entry reopens the keyboard, so the next line is typed without pressing
                // Enter.
                TypeAndWaitFor("far", "Invalid number. Enter a whole number between 50 and 1250.");
                TypeAndWaitFor("40", "Value must be between 50 and 1250.");
                // Surrounding spaces are trimmed, and 600 is accepted.
                TypeAndWaitFor(" 600 ", "Callout Response Distance Min set to 600.");
                Assert.Equal(600, EntryPoint.Config.RespondRadiusMin);
                // Raising Min to 600 also moves Max and RespondRadius to 600.
                Assert.Equal(600, EntryPoint.Config.RespondRadiusMax);
                Assert.Equal(600, EntryPoint.Config.RespondRadius);
                Assert.Equal("Settings *", LastDrawnSubtitle());

                PressKeys(Keys.Enter, Keys.Enter);
                // A blank line cancels and leaves 600 unchanged.
                TypeAndWaitFor("", "Number entry cancelled.");
                Assert.Equal(600, EntryPoint.Config.RespondRadiusMin);
            }
        }

        [Fact]
        public void TypedTierUnitCountIsKeptWithinMaxActiveUnitsAndItsOwnRange()
        {
            using (new PluginSession("[Manual]\nMaxUnits=6\n"))
            {
                OpenSettingsByConsole();
                // Backup Settings -> Auto Backup -> Low Priority -> Min Units.
                PressKeys(Keys.Down, Keys.Down, Keys.Enter, Keys.Up, Keys.Enter);
                PressKeys(Enumerable.Repeat(Keys.Down, 7).ToArray());
                PressKeys(Keys.Enter, Keys.Enter);
                PluginSession.WaitFor("[help] Enter Low Priority Min Units (0-24).");

                // 30 is above the allowed 24 and is refused.
                TypeAndWaitFor("30", "Value must be between 0 and 24.");
                // 8 passes the 0 to 24 check and the notice echoes 8, but MaxUnits=6 caps the
                // stored value at 6 and pulls LowMaxUnits down to 6 as well.
                TypeAndWaitFor("8", "Low Priority Min Units set to 8.");
                Assert.Equal(6, EntryPoint.Config.LowMinUnits);
                Assert.Equal(6, EntryPoint.Config.LowMaxUnits);
            }
        }

        [Fact]
        public void ReloadDiscardsUnsavedEdits()
        {
            using (new PluginSession())
            {
                OpenSettingsByConsole();
                // Enter opens General; four Downs reach Read Out Units, which starts checked.
                PressKeys(Keys.Enter, Keys.Down, Keys.Down, Keys.Down, Keys.Down);
                PluginSession.WaitFor("[menu] > Read Out Units  [x]");
                PressKeys(Keys.Enter);
                Assert.False(EntryPoint.Config.ReadOutUnits);

                // Back at the root on General, four Downs reach Reload from Data.
                PressKeys(Keys.Escape, Keys.Down, Keys.Down, Keys.Down, Keys.Down);
                Assert.Equal("Settings *", LastDrawnSubtitle());
                PressKeys(Keys.Enter);
                PluginSession.WaitFor("Callout Response data reloaded.");

                // Reload restores True. The file still holds ReadOutUnits=True, so the toggle
                // changed only memory.
                Assert.True(EntryPoint.Config.ReadOutUnits);
                Assert.Equal("Settings", LastDrawnSubtitle());
                Assert.Contains("ReadOutUnits=True", File.ReadAllText(Path.Combine(PluginSession.DataFolder, "Config.ini")));
            }
        }

        [Fact]
        public void ChangingThePreferredProviderChoosesTheProviderAtOnce()
        {
            using (new PluginSession(null, "PolicingRedefined", "UltimateBackup"))
            {
                // PolicingRedefined is active at the start of the session.
                Assert.Equal(ProviderKind.PolicingRedefined, EntryPoint.ActiveProvider.Kind);
                OpenSettingsByConsole();
                // The provider follows the Preferred Provider value at once, without saving.
                PressKeys(Keys.Enter, Keys.Right);
                PluginSession.WaitFor("[menu] > Preferred Provider  < Native >");
                Assert.Equal(ProviderKind.NativeLspdfr, EntryPoint.ActiveProvider.Kind);
                PluginSession.WaitFor("[menu]   Active Provider  Native LSPDFR  (disabled)");

                // From Native, a second Right press is needed to reach Ultimate Backup.
                PressKeys(Keys.Right, Keys.Right);
                PluginSession.WaitFor("[menu] > Preferred Provider  < Ultimate Backup >");
                Assert.Equal(ProviderKind.UltimateBackup, EntryPoint.ActiveProvider.Kind);
                PluginSession.WaitFor("[menu]   Active Provider  Ultimate Backup  (disabled)");
            }
        }

        [Fact]
        public void AddedPhraseIsSavedWithOtherProfilesCountsKeptAndCalloutsMatchIt()
        {
            using (new PluginSession("[Auto]\nEnabled=false\n"))
            {
                // Seeds two profiles with their own counts and matches, to show that a save keeps
                // them.
                File.WriteAllText(ResponseProfilesPath,
                    "<ResponseProfiles version=\"1.0\">" +
                    "<ResponseProfile id=\"Medium\" PatrolCountMin=\"3\" PatrolCountMax=\"5\" ResponseCode=\"Code2\"><TitleMatches><Match Text=\"vehicle fire\" Fire=\"2\" Ambulance=\"1\" /></TitleMatches></ResponseProfile>" +
                    "<ResponseProfile id=\"High\" PatrolCountMin=\"4\" PatrolCountMax=\"6\" ResponseCode=\"Code3\"><TitleMatches><Match Text=\"armed robbery\" Swat=\"1\" /></TitleMatches></ResponseProfile>" +
                    "</ResponseProfiles>");
                OpenSettingsByConsole();
                // Up from the first root item wraps to the last, Reload from Data.
                PressKeys(Keys.Up, Keys.Enter);
                PluginSession.WaitFor("Callout Response data reloaded.");

                // Backup Settings -> Auto Backup -> High Priority -> Add XML Phrase.
                PressKeys(Keys.Up, Keys.Up, Keys.Enter, Keys.Up, Keys.Enter, Keys.Up, Keys.Enter, Keys.Up);
                PluginSession.WaitFor("[menu] > Add XML Phrase");
                PressKeys(Keys.Enter);
                TypeAndWaitFor("bank heist", "High XML phrase added in memory: bank heist. Save to Data to write it to disk.");
                // The count is 2: the seeded armed robbery plus the new phrase.
                PluginSession.WaitFor("[menu]   Current XML Phrases  2  (disabled)");

                // Three Escapes return to the root on Backup Settings, and one Down reaches Save
                // to Data.
                PressKeys(Keys.Escape, Keys.Escape, Keys.Escape, Keys.Down, Keys.Enter);
                PluginSession.WaitFor("Callout Response data saved.");

                XElement root = XDocument.Load(ResponseProfilesPath).Root;
                XElement medium = Profile(root, "Medium");
                Assert.Equal("3", (string)medium.Attribute("PatrolCountMin"));
                Assert.Equal("2", (string)Match(medium, "vehicle fire").Attribute("Fire"));
                XElement high = Profile(root, "High");
                Assert.Equal("1", (string)Match(high, "armed robbery").Attribute("Swat"));
                Assert.NotNull(Match(high, "bank heist"));

                // Accepts a callout whose texts contain the new phrase, to check that matching
                // uses it.
                LspdfrHost.AcceptCallout("BankHeist", new Vector3(100f, 0f, 0f), "Bank Heist", "Bank heist in progress", "Respond code 3");
                bool matched = RageHost.RunUntil(() => EntryPoint.CurrentPlanSummary.StartsWith("High |"), 3000);
                // The plan is captured before FinishCallout, which runs before the assert, so the
                // callout ends even when the test fails.
                string plan = EntryPoint.CurrentPlanSummary;
                LspdfrHost.FinishCallout();
                Assert.True(matched, "plan: " + plan);
            }
        }

        [Fact]
        public void DuplicateBlankOrCancelledPhraseIsNotAdded()
        {
            using (new PluginSession())
            {
                OpenSettingsByConsole();
                PressKeys(Keys.Down, Keys.Down, Keys.Enter, Keys.Up, Keys.Enter, Keys.Up, Keys.Enter, Keys.Up);
                PluginSession.WaitFor("[menu] > Add XML Phrase");

                PressKeys(Keys.Enter);
                // Differs from the existing phrase only in case and a trailing space, yet counts
                // as a duplicate.
                TypeAndWaitFor("ARMED ROBBERY ", "That phrase already exists in the selected XML section.");
                PressKeys(Keys.Enter);
                // A whitespace-only entry cancels rather than adding an empty phrase.
                TypeAndWaitFor("   ", "Phrase entry cancelled.");
                PressKeys(Keys.Enter);
                // Clears output first so the wait sees the cancel caused by closing the keyboard,
                // not the earlier notice.
                RageHost.ClearOutput();
                RageHost.CancelKeyboard();
                PluginSession.WaitFor("Phrase entry cancelled.");
                RageHost.Run(50);

                PressKeys(Keys.Escape);
                PluginSession.WaitFor("[menu] > High Priority  5");
                PressKeys(Keys.Escape, Keys.Escape);
                // Nothing was added, so the subtitle has no " *" marker.
                Assert.Equal("Settings", LastDrawnSubtitle());
            }
        }

        /// <summary>
        /// Rows: no modifier; left and right modifiers; and a Left Ctrl that is pressed and
        /// released before K but still appears in the label.
        /// </summary>
        [Theory]
        [InlineData(Keys.None, false, "K")]
        [InlineData(Keys.LControlKey, false, "Left Ctrl+K")]
        [InlineData(Keys.RShiftKey, false, "Right Shift+K")]
        [InlineData(Keys.LMenu, false, "Left Alt+K")]
        [InlineData(Keys.LControlKey, true, "Left Ctrl+K")]
        public void KeybindsRebindTheManualBackupMenuHotkey(Keys modifier, bool releaseModifierBeforeKey, string label)
        {
            using (new PluginSession())
            {
                OpenSettingsByConsole();
                PressKeys(Keys.Down, Keys.Enter);
                // The default hotkey is N with no modifier.
                PluginSession.WaitFor("[menu] > Manual Backup Hotkey  N");
                PressKeys(Keys.Enter);
                RageHost.Run(200);
                if (releaseModifierBeforeKey)
                {
                    RageHost.KeyDown(modifier);
                    RageHost.Run(50);
                    RageHost.KeyUp(modifier);
                    RageHost.Press(Keys.K);
                }
                else
                {
                    PressWithModifier(modifier, Keys.K);
                }

                PluginSession.WaitFor("Manual menu hotkey re-bound to " + label + ".");
                // The Keys.None row stores no modifier.
                Assert.Equal(Keys.K, EntryPoint.Config.MenuKey);
                Assert.Equal(modifier, EntryPoint.Config.MenuModifierKey);
                PluginSession.WaitFor("[menu] > Manual Backup Hotkey  " + label);

                PressKeys(Keys.Escape, Keys.Escape);
                PluginSession.WaitFor("[menu] (menu closed)");
                // The old N key must no longer open the manual menu.
                RageHost.Press(Keys.N);
                RageHost.Run(100);
                Assert.False(PluginSession.Printed("Manual Backup Request only opens after you accept a callout."), "the old hotkey still works");
                PressWithModifier(modifier, Keys.K);
                // The new combination reaches the manual menu. With no callout accepted, the menu
                // only prints this notice.
                PluginSession.WaitFor("Manual Backup Request only opens after you accept a callout.");
            }
        }

        [Fact]
        public void EscapeCancelsHotkeyCapture()
        {
            using (new PluginSession())
            {
                OpenSettingsByConsole();
                PressKeys(Keys.Down, Keys.Enter, Keys.Enter);
                PluginSession.WaitFor("Press the next key now.");
                RageHost.Run(200);
                PressKeys(Keys.Escape);
                PluginSession.WaitFor("Hotkey capture cancelled.");
                RageHost.Press(Keys.K);
                RageHost.Run(100);

                // After a cancel, the default N with no modifier remains.
                Assert.Equal(Keys.N, EntryPoint.Config.MenuKey);
                Assert.Equal(Keys.None, EntryPoint.Config.MenuModifierKey);
                Assert.False(PluginSession.Printed("re-bound"));
            }
        }

        private static void OpenSettingsByConsole()
        {
            // Waits for the first root item, so callers start on General.
            RageHost.RunConsoleCommand("CRConfig");
            PluginSession.WaitFor("[menu] > General");
        }

        private static void PressKeys(params Keys[] keys)
        {
            foreach (Keys key in keys)
            {
                RageHost.Press(key);
            }
        }

        /// <summary>
        /// Holds the modifier across the key press so that both are down together; Keys.None gives
        /// a plain press.
        /// </summary>
        private static void PressWithModifier(Keys modifier, Keys key)
        {
            if (modifier != Keys.None)
            {
                RageHost.KeyDown(modifier);
            }

            RageHost.Press(key);
            RageHost.KeyUp(modifier);
        }

        private static void TypeAndWaitFor(string line, string notice)
        {
            // Waits up to 2 s for the keyboard and clears output, so the matched notice is new.
            Assert.True(RageHost.RunUntil(() => RageHost.IsKeyboardOpen, 2000), "no keyboard open to type: " + line);
            RageHost.ClearOutput();
            RageHost.TypeLine(line);
            PluginSession.WaitFor("[notify] ~b~Callout Response~s~~n~" + notice);
            // The menu sees the Enter that opened the keyboard released only once it runs again.
            RageHost.Run(50);
        }

        /// <summary>
        /// Finds the last drawn menu title and returns the line after it without its prefix. For
        /// example, "[menu] Settings *" gives "Settings *".
        /// </summary>
        private static string LastDrawnSubtitle()
        {
            var output = RageHost.Output.ToList();
            int title = output.FindLastIndex(line => line == "[menu] Callout Response");
            Assert.True(title >= 0 && title + 1 < output.Count, "no menu drawn");
            return output[title + 1].Substring("[menu] ".Length);
        }

        private static XElement Profile(XElement root, string id)
        {
            // Single throws when no profile, or more than one, has the id.
            return root.Elements("ResponseProfile").Single(profile => (string)profile.Attribute("id") == id);
        }

        private static XElement Match(XElement profile, string text)
        {
            // Returns null when no match has the text, which the NotNull check above relies on.
            return profile.Descendants("Match").SingleOrDefault(match => (string)match.Attribute("Text") == text);
        }
    }
}
