/*
 * Runs the plugin's lifetime and holds its shared static state. Initialize registers console
 * commands and starts a fiber running Run, which loads config, callsign rules, priority phrases
 * and backup providers, then builds the trackers, menus and auto dispatcher. After that, Run loops
 * once per frame through live reload, the config hotkey, death cleanup, provider ticks, responder
 * behaviour and menu processing, until Finally clears _isRunning. Manual dispatch announcements
 * are batched under a lock and flushed after a short delay. Each flush becomes a notification, a
 * logged unit list, scanner audio and a delayed arrival message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CalloutResponse.Core.Callouts;
using CalloutResponse.Core.Configuration;
using CalloutResponse.Core.Dispatch;
using CalloutResponse.Core.Incidents;
using CalloutResponse.Core.Matching;
using CalloutResponse.Core.Menus;
using CalloutResponse.Core.Providers;
using CalloutResponse.Core.Responders;
using LSPD_First_Response.Mod.API;
using RAGENativeUI;
using Rage;

namespace CalloutResponse.Core.Bootstrap
{
    /// <summary>
    /// Every member is static, so console commands, menus and background fibers reach the same
    /// config, trackers and providers without holding an instance.
    /// </summary>
    public sealed class EntryPoint : Plugin
    {
        private static MenuPool _menuPool;
        private static ManualBackupMenu _manualBackupMenu;
        private static ConfigMenu _configMenu;
        /// <summary>
        /// Phrase-to-profile table filled by ReloadPriorityData. MatchResponseProfileText and
        /// BuildCurrentSnapshot pass it to PriorityMatcher, and it is null until Run has loaded it.
        /// </summary>
        private static IReadOnlyList<ResponseProfileMatchSpec> _responseProfileMatches;
        private static AutoBackupDispatcher _autoBackupDispatcher;
        private static GlobalResponderBehaviorController _globalResponderBehaviorController;
        /// <summary>
        /// Set true at the start of Run and false by Finally. The main loop and the arrival readout
        /// fibers check it, so clearing it stops both.
        /// </summary>
        private static bool _isRunning;
        /// <summary>
        /// Set only after a successful registration. A failed attempt leaves it false, so a later
        /// call to RegisterConsoleCommands tries again.
        /// </summary>
        private static bool _consoleCommandsRegistered;
        /// <summary>
        /// Holds the config hotkey state from the previous tick. ProcessConfigMenuHotkey compares
        /// against it so that holding the key toggles the menu once, not every frame.
        /// </summary>
        private static bool _wasConfigMenuHotkeyDown;
        /// <summary>
        /// Pursuit flag for the pending announcement batch. It is ORed by each queued request and
        /// reset to false when the batch is flushed.
        /// </summary>
        private static bool _pendingManualAnnouncementPursuit;
        /// <summary>
        /// Incremented by every queued request. A flush fiber announces only if its captured id
        /// still equals this value, so only the last request in a burst triggers the announcement.
        /// </summary>
        private static int _pendingManualAnnouncementSession;
        private static Audio.CallsignRuleSet _callsignRules;
        /// <summary>
        /// Earliest time ProcessLiveReload may check the INI file again. Run and ReloadConfig set
        /// it, and each check pushes it forward by LiveReloadCheckIntervalMs.
        /// </summary>
        private static System.DateTime _nextLiveReloadCheckUtc = System.DateTime.MinValue;
        /// <summary>
        /// Last INI write time already applied. A reload happens only when the file's write time is
        /// strictly newer than this value.
        /// </summary>
        private static System.DateTime _lastKnownConfigWriteUtc = System.DateTime.MinValue;
        /// <summary>
        /// System.Random is not thread-safe; GenerateManagedUnitDisplayName and
        /// GenerateDispatchCallsign take _callsignSync before drawing from it.
        /// </summary>
        private static readonly System.Random _callsignRandom = new System.Random();
        private static readonly object _callsignSync = new object();
        /// <summary>
        /// Guards the pending announcement fields, which are shared between callers of
        /// QueueManualDispatchAnnouncement and the delayed flush fibers.
        /// </summary>
        private static readonly object _manualAnnouncementSync = new object();
        /// <summary>
        /// Number of queued units per unit kind for the batch not yet flushed. It is cleared on
        /// each flush.
        /// </summary>
        private static Dictionary<ResponseUnitKind, int> _pendingManualAnnouncementCounts = new Dictionary<ResponseUnitKind, int>();
        /// <summary>
        /// Highest response code seen in the pending batch. The comparison with &gt; relies on the
        /// enum's numeric order, and the value returns to Code1 after each flush.
        /// </summary>
        private static ManualRequestCode _pendingManualAnnouncementCode = ManualRequestCode.Code1;
        /// <summary>
        /// Fallback word pool for GenerateDispatchCallsign when no callsign rule set is loaded.
        /// </summary>
        private static readonly string[] CallsignWords = new[] { "ADAM", "BOY", "CHARLES", "DAVID", "EDWARD", "FRANK", "GEORGE", "HENRY", "IDA", "JOHN", "KING", "LINCOLN", "MERRY", "NORA", "OCEAN", "PAUL", "QUEEN", "ROBERT", "SAM", "TOM", "UNION", "VICTOR", "WILLIAM", "XRAY", "YOUNG", "ZEBRA" };
        private static readonly string[] PatrolCallsignWords = CallsignWords.Where(word => !string.Equals(word, "NORA", System.StringComparison.OrdinalIgnoreCase)).ToArray();
        private static readonly string[] SwatCallsignWords = new[] { "NORA" };

        /// <summary>
        /// Can be null if PrConfig.Load returns null. Most readers here check for that and fall
        /// back to literal defaults such as a 1000 ms reload interval or 150/2000 ms unit delays.
        /// </summary>
        internal static PrConfig Config { get; private set; }
        internal static CalloutTracker CalloutTracker { get; private set; }
        internal static ResponderTracker ResponderTracker { get; private set; }
        internal static IReadOnlyList<IBackupProvider> Providers { get; private set; }
        internal static IBackupProvider ActiveProvider { get; private set; }
        /// <summary>
        /// Text built by BuildAvailableSummary on every ReloadProviders; it reads "None" until the
        /// first load.
        /// </summary>
        internal static string AvailableProviderSummary { get; private set; } = "None";
        internal static string CurrentPlanSummary { get; private set; } = "No plan generated yet.";

        /// <summary>
        /// Commands are registered here, before the fiber starts, so they exist even if
        /// initialization inside Run throws.
        /// </summary>
        public override void Initialize()
        {
            RegisterConsoleCommands();
            // Run needs fiber context because it calls GameFiber.Yield and GameFiber.Sleep and
            // touches game state every tick.
            GameFiber.StartNew(Run, "CalloutResponse.MainFiber");
        }

        /// <summary>
        /// Clearing _isRunning first ends the main loop at its next check and silences any arrival
        /// readouts still sleeping. Disposal errors are logged, not rethrown.
        /// </summary>
        public override void Finally()
        {
            _isRunning = false;

            try
            {
                CalloutTracker?.Dispose();
                _globalResponderBehaviorController?.Dispose();
            }
            catch (System.Exception ex)
            {
                Logging.PrLog.Error("Shutdown error: " + ex);
            }
        }

        /// <summary>
        /// Work runs on a new fiber so the console handler returns at once. A visible menu is
        /// hidden; otherwise the manual backup menu is closed and the config menu reopened.
        /// </summary>
        internal static void ToggleConsoleConfigMenu()
        {
            GameFiber.StartNew(() =>
            {
                Logging.PrLog.Info("Callout Response console config command received.");

                if (_configMenu == null)
                {
                    Game.DisplayNotification("~r~Callout Response~s~: Config menu is not available yet.");
                    return;
                }

                if (_configMenu.IsVisible)
                {
                    _configMenu.Hide();
                    return;
                }

                _manualBackupMenu?.Hide();
                _configMenu.Hide();
                _configMenu.Show();
            }, "CalloutResponse.ToggleConsoleConfigMenu");
        }

        /// <summary>
        /// Does nothing before Run has created ResponderTracker, so callers may invoke it at any
        /// time.
        /// </summary>
        public static void DecrementTrackedResponder(ResponseUnitKind unitKind, string providerName)
        {
            if (ResponderTracker != null)
            {
                ResponderTracker.UnregisterRequest(unitKind, providerName);
            }
        }

        /// <summary>
        /// Like DecrementTrackedResponder, this is a no-op until ResponderTracker exists;
        /// ProcessPlayerDeathCleanup calls it after a death.
        /// </summary>
        public static void ClearTrackedResponders()
        {
            if (ResponderTracker != null)
            {
                ResponderTracker.Clear();
            }
        }

        /// <summary>
        /// Unlike ToggleConsoleConfigMenu, this runs on the caller's fiber and always opens the
        /// menu, never hiding it.
        /// </summary>
        public static void OpenConfigMenu()
        {
            if (_configMenu == null)
            {
                Game.DisplayNotification("~r~Callout Response config menu is not ready yet.");
                return;
            }

            _manualBackupMenu?.Hide();
            _configMenu.Hide();
            _configMenu.Show();
        }

        /// <summary>
        /// Reads false until Run has built the menus.
        /// </summary>
        internal static bool IsConfigMenuVisible => _configMenu != null && _configMenu.IsVisible;

        internal static void HideConfigMenu()
        {
            _configMenu?.Hide();
        }

        internal static void HideManualBackupMenu()
        {
            _manualBackupMenu?.Hide();
        }

        /// <summary>
        /// Asks RAGE's Game.IsKeyDown first. If that reports the key up or throws, it falls back to
        /// the Win32 GetAsyncKeyState, whose 0x8000 bit is set while the key is physically held.
        /// Any failure there yields false.
        /// </summary>
        private static bool IsKeyCurrentlyDown(Keys key)
        {
            try
            {
                if (Game.IsKeyDown(key))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                return (GetAsyncKeyState((int)key) & 0x8000) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Generic modifiers (ControlKey, ShiftKey and Menu, which is Alt) count as down when
        /// either the left or the right physical key is held, while side-specific values match only
        /// that side. None returns false, which is why the hotkey checks treat None as "no modifier
        /// required" before calling this.
        /// </summary>
        internal static bool IsModifierKeyDown(Keys modifierKey)
        {
            switch (modifierKey)
            {
                case Keys.None:
                    return false;
                case Keys.ControlKey:
                    return IsKeyCurrentlyDown(Keys.ControlKey) || IsKeyCurrentlyDown(Keys.LControlKey) || IsKeyCurrentlyDown(Keys.RControlKey);
                case Keys.LControlKey:
                    return IsKeyCurrentlyDown(Keys.LControlKey);
                case Keys.RControlKey:
                    return IsKeyCurrentlyDown(Keys.RControlKey);
                case Keys.ShiftKey:
                    return IsKeyCurrentlyDown(Keys.ShiftKey) || IsKeyCurrentlyDown(Keys.LShiftKey) || IsKeyCurrentlyDown(Keys.RShiftKey);
                case Keys.LShiftKey:
                    return IsKeyCurrentlyDown(Keys.LShiftKey);
                case Keys.RShiftKey:
                    return IsKeyCurrentlyDown(Keys.RShiftKey);
                case Keys.Menu:
                    return IsKeyCurrentlyDown(Keys.Menu) || IsKeyCurrentlyDown(Keys.LMenu) || IsKeyCurrentlyDown(Keys.RMenu);
                case Keys.LMenu:
                    return IsKeyCurrentlyDown(Keys.LMenu);
                case Keys.RMenu:
                    return IsKeyCurrentlyDown(Keys.RMenu);
                default:
                    return IsKeyCurrentlyDown(modifierKey);
            }
        }

        internal static bool IsManualBackupMenuVisible => _manualBackupMenu != null && _manualBackupMenu.IsVisible;

        /// <summary>
        /// Returns false while Config is null. Otherwise it is true only when MenuKey is held and
        /// the configured modifier is None or held. This is a level check with no edge detection.
        /// </summary>
        internal static bool IsManualMenuHotkeyDown()
        {
            if (Config == null)
            {
                return false;
            }

            bool modifierOk = Config.MenuModifierKey == Keys.None || IsModifierKeyDown(Config.MenuModifierKey);
            return IsKeyCurrentlyDown(Config.MenuKey) && modifierOk;
        }

        /// <summary>
        /// Setting ConfigMenuKey to None turns this hotkey off entirely. This is also a level
        /// check; ProcessConfigMenuHotkey adds the rising-edge logic.
        /// </summary>
        internal static bool IsConfigMenuHotkeyDown()
        {
            if (Config == null || Config.ConfigMenuKey == Keys.None)
            {
                return false;
            }

            bool modifierOk = Config.ConfigMenuModifierKey == Keys.None || IsModifierKeyDown(Config.ConfigMenuModifierKey);
            return IsKeyCurrentlyDown(Config.ConfigMenuKey) && modifierOk;
        }

        /// <summary>
        /// Config loads first because ReloadProviders reads Config.PreferredProvider. The write
        /// time is recorded after loading, so the edit that triggered this reload does not trigger
        /// another one.
        /// </summary>
        internal static void ReloadConfig()
        {
            Config = PrConfig.Load();
            _callsignRules = Audio.CallsignRuleSet.Load();
            ReloadPriorityData();
            ReloadProviders();
            _lastKnownConfigWriteUtc = GetConfigWriteTimeUtc();
            // Schedules the next live-reload check from the newly loaded interval, or after 1000
            // ms when Config is null.
            _nextLiveReloadCheckUtc = System.DateTime.UtcNow.AddMilliseconds(Config != null ? Config.LiveReloadCheckIntervalMs : 1000);
        }

        internal static void ReloadPriorityData()
        {
            _responseProfileMatches = PriorityPhraseLoader.LoadProfileMatches();
        }

        internal static PriorityMatchResult MatchResponseProfileText(string sourceText)
        {
            return PriorityMatcher.Match(sourceText, _responseProfileMatches);
        }

        internal static void ReloadProviders()
        {
            // Hands the loader the current NativeLspdfrProvider instance, or null on the first
            // load when Providers is still null.
            Providers = BackupProviderLoader.LoadAllProviders(Providers?.OfType<NativeLspdfrProvider>().FirstOrDefault());
            ActiveProvider = BackupProviderLoader.SelectProvider(
                Providers,
                Config != null ? Config.PreferredProvider : ProviderKind.Auto);
            AvailableProviderSummary = BackupProviderLoader.BuildAvailableSummary(Providers);
        }

        internal static string GetActiveProviderStatus()
        {
            if (ActiveProvider == null)
            {
                return "No active provider";
            }

            return ActiveProvider.IsAvailable ? "Ready" : "Unavailable";
        }

        /// <summary>
        /// For example, a plan with Priority High, TotalUnits 3 and an explanation "armed" becomes
        /// "High | Units=3 | armed".
        /// </summary>
        internal static void SetCurrentPlan(DispatchPlan plan)
        {
            CurrentPlanSummary = plan == null
                ? "No plan."
                : string.Format(
                    "{0} | Units={1} | {2}",
                    plan.Priority,
                    plan.TotalUnits,
                    plan.Explanation);
        }

        /// <summary>
        /// Returns null until Run has created CalloutTracker. Otherwise it matches the tracker's
        /// source text against the loaded profiles and copies the callout fields, the match results
        /// and the active provider into one snapshot. Provider fields fall back to Auto and "None"
        /// when no provider is active.
        /// </summary>
        internal static IncidentSnapshot BuildCurrentSnapshot()
        {
            if (CalloutTracker == null)
            {
                return null;
            }

            var match = PriorityMatcher.Match(CalloutTracker.BuildSourceText(), _responseProfileMatches);
            Vector3 dispatchPosition;
            bool hasDispatchPosition = CalloutTracker.TryGetDispatchPosition(out dispatchPosition);

            return new IncidentSnapshot
            {
                HasAcceptedCallout = CalloutTracker.HasAcceptedCallout,
                CalloutName = CalloutTracker.CurrentCalloutName,
                FriendlyName = CalloutTracker.CurrentFriendlyName,
                CalloutMessage = CalloutTracker.CurrentCalloutMessage,
                CalloutAdvisory = CalloutTracker.CurrentCalloutAdvisory,
                SourceText = CalloutTracker.BuildSourceText(),
                HasDispatchPosition = hasDispatchPosition,
                DispatchPosition = dispatchPosition,
                MatchedPriority = match.Tier,
                MatchedPhrase = match.Phrase,
                MatchedCategory = match.Category,
                MatchedAmbulanceCount = match.AmbulanceCount,
                MatchedFireCount = match.FireCount,
                MatchedCoronerCount = match.CoronerCount,
                MatchedSwatCount = match.SwatCount,
                AllowRoadblocks = match.AllowRoadblocks,
                AllowAmbientBackup = match.AllowAmbientBackup,
                AllowStaging = match.AllowStaging,
                ActiveProvider = ActiveProvider != null ? ActiveProvider.Kind : ProviderKind.Auto,
                ActiveProviderName = ActiveProvider != null ? ActiveProvider.DisplayName : "None",
                ResponderSummary = ResponderTracker != null ? ResponderTracker.BuildSummary() : "None"
            };
        }

        /// <summary>
        /// Providers whose capabilities include exact location take the callout's dispatch
        /// position. Failing that, they use the player's position, but only while a pursuit is
        /// active. Every other provider, including a null one, falls back to the player's position
        /// whenever a player character exists. The player check uses Rage's implicit bool
        /// conversion on the character.
        /// </summary>
        internal static bool TryResolveDispatchTarget(IBackupProvider provider, out Vector3 targetPosition)
        {
            // Starts at Vector3.Zero so the out value is defined before any branch runs.
            targetPosition = Vector3.Zero;

            if (provider != null && provider.Capabilities != null && provider.Capabilities.SupportsExactLocation)
            {
                if (CalloutTracker != null && CalloutTracker.TryGetDispatchPosition(out targetPosition))
                {
                    return true;
                }

                if (IsPursuitActive() && Game.LocalPlayer != null && Game.LocalPlayer.Character)
                {
                    targetPosition = Game.LocalPlayer.Character.Position;
                    return true;
                }

                return false;
            }

            if (CalloutTracker != null && CalloutTracker.TryGetDispatchPosition(out targetPosition))
            {
                return true;
            }

            if (Game.LocalPlayer != null && Game.LocalPlayer.Character)
            {
                targetPosition = Game.LocalPlayer.Character.Position;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Spreads units around a target so they do not all aim at one point. Slot 0, or a target
        /// of Vector3.Zero, returns the target unchanged. Slots 1 to 6 sit on the first ring at
        /// 60-degree steps, and each further group of six adds 6 units of radius. Example: a
        /// non-pursuit slot 8 gives ring 1 and position 1, so radius 20 at 60 degrees, an offset of
        /// about (10, 17.32). Z is kept as it is.
        /// </summary>
        internal static Vector3 GetStaggeredDispatchTarget(Vector3 baseTarget, int slotIndex, bool isPursuit)
        {
            if (baseTarget == Vector3.Zero)
            {
                return baseTarget;
            }

            if (slotIndex <= 0)
            {
                return baseTarget;
            }

            float baseRadius = isPursuit ? 10.0f : 14.0f;
            int ring = (slotIndex - 1) / 6;
            int position = (slotIndex - 1) % 6;
            float radius = baseRadius + (ring * 6.0f);
            float angleDegrees = 60.0f * position;
            // The constant is pi/180, converting degrees to radians.
            float angleRadians = angleDegrees * 0.0174532925f;
            float dx = (float)System.Math.Cos(angleRadians) * radius;
            float dy = (float)System.Math.Sin(angleRadians) * radius;

            return new Vector3(
                baseTarget.X + dx,
                baseTarget.Y + dy,
                baseTarget.Z);
        }

        /// <summary>
        /// Code 3 shortens the gap between unit spawns: manual delays are scaled by 0.75 with a 100
        /// ms floor, automatic ones by 0.80 with a 750 ms floor. Example: the manual default of 150
        /// gives Math.Round(112.5) = 112 under banker's rounding, which stays above the floor. The
        /// automatic default of 2000 gives 1600. Other codes return the base delay unchanged.
        /// </summary>
        internal static int GetRecommendedInterUnitDelayMs(ManualRequestCode responseCode, bool isManual)
        {
            int baseDelayMs = isManual
                ? (Config != null ? Config.ManualDelayBetweenUnitsMs : 150)
                : (Config != null ? Config.AutoDelayBetweenUnitsMs : 2000);

            if (responseCode != ManualRequestCode.Code3)
            {
                return baseDelayMs;
            }

            int reducedDelayMs = (int)System.Math.Round(baseDelayMs * (isManual ? 0.75 : 0.80));
            int minimumDelayMs = isManual ? 100 : 750;
            return System.Math.Max(minimumDelayMs, reducedDelayMs);
        }

        /// <summary>
        /// Returns ActiveProvider as is, so the result is null when no provider was selected.
        /// </summary>
        internal static IBackupProvider ResolveProviderForManualRequest()
        {
            return ActiveProvider;
        }

        /// <summary>
        /// Returns ActiveProvider, the same value as the manual resolver.
        /// </summary>
        internal static IBackupProvider ResolveProviderForAutoRequest()
        {
            return ActiveProvider;
        }

        /// <summary>
        /// Asks every available provider that supports DismissAll to dismiss its units. A provider
        /// that throws is logged and the loop continues with the next one. The method returns true
        /// if at least one provider reported success, and the status message then lists those
        /// providers without duplicates. Otherwise the default message stays in place.
        /// </summary>
        internal static bool TryDismissAllKnownResponders(out string statusMessage)
        {
            statusMessage = "No dismiss-capable providers are available.";

            if (Providers == null || Providers.Count == 0)
            {
                return false;
            }

            var dismissedProviders = new List<string>();
            foreach (var provider in Providers.Where(candidate =>
                candidate != null &&
                candidate.IsAvailable &&
                candidate.Capabilities != null &&
                candidate.Capabilities.SupportsDismissAll))
            {
                try
                {
                    string providerMessage;
                    if (provider.DismissAll(out providerMessage))
                    {
                        dismissedProviders.Add(provider.DisplayName);
                        if (!string.IsNullOrWhiteSpace(providerMessage))
                        {
                            Logging.PrLog.Info(providerMessage);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Logging.PrLog.Error("DismissAll failed for provider " + provider.DisplayName + ": " + ex);
                }
            }

            if (dismissedProviders.Count == 0)
            {
                return false;
            }

            statusMessage = "Dismissed responders across: " + string.Join(", ", dismissedProviders.Distinct());
            return true;
        }

        /// <summary>
        /// Any exception from LSPDFR's GetActivePursuit is treated as "no pursuit", so callers
        /// never see an exception from this check.
        /// </summary>
        internal static bool IsPursuitActive()
        {
            try
            {
                return Functions.GetActivePursuit() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Treats patrol, state patrol and SWAT requests as pursuit requests whenever a pursuit already exists.
        /// </summary>
        internal static bool ShouldTreatAsPursuitRequest(ResponseUnitKind unitKind)
        {
            if (!IsPursuitActive())
            {
                return false;
            }

            return unitKind == ResponseUnitKind.Patrol ||
                   unitKind == ResponseUnitKind.StatePatrol ||
                   unitKind == ResponseUnitKind.Swat;
        }

        /// <summary>
        /// Batches manual requests into one announcement. Each call adds one to the unit kind's
        /// count, raises the batch code to the highest code seen, ORs the pursuit flag and takes a
        /// new session id. The fiber started here sleeps 650 ms and then flushes with its own id.
        /// Example: three patrol requests 200 ms apart leave only the third fiber current, so a
        /// single three-unit announcement follows about 650 ms after the last request.
        /// </summary>
        internal static void QueueManualDispatchAnnouncement(ResponseUnitKind unitKind, ManualRequestCode responseCode, bool isPursuit)
        {
            int sessionId;

            lock (_manualAnnouncementSync)
            {
                int currentCount;
                // When the unit kind is not yet in the batch, TryGetValue leaves currentCount at
                // 0, so its first entry becomes 1.
                _pendingManualAnnouncementCounts.TryGetValue(unitKind, out currentCount);
                _pendingManualAnnouncementCounts[unitKind] = currentCount + 1;

                if (responseCode > _pendingManualAnnouncementCode)
                {
                    _pendingManualAnnouncementCode = responseCode;
                }

                _pendingManualAnnouncementPursuit |= isPursuit;
                _pendingManualAnnouncementSession++;
                sessionId = _pendingManualAnnouncementSession;
            }

            GameFiber.StartNew(() =>
            {
                GameFiber.Sleep(650);
                FlushManualDispatchAnnouncement(sessionId);
            }, "CalloutResponse.ManuaAnnouncementBatch");
        }

        /// <summary>
        /// Returns without doing anything if a newer request arrived since this fiber was
        /// scheduled, or if the batch is already empty. Otherwise it copies and resets the batch
        /// while holding the lock, then announces outside the lock so notifications and audio do
        /// not block new requests. The session counter is never reset, so ids only grow.
        /// </summary>
        private static void FlushManualDispatchAnnouncement(int sessionId)
        {
            Dictionary<ResponseUnitKind, int> successCounts;
            ManualRequestCode responseCode;
            bool isPursuit;

            lock (_manualAnnouncementSync)
            {
                if (sessionId != _pendingManualAnnouncementSession || _pendingManualAnnouncementCounts.Count == 0)
                {
                    return;
                }

                successCounts = new Dictionary<ResponseUnitKind, int>(_pendingManualAnnouncementCounts);
                responseCode = _pendingManualAnnouncementCode;
                isPursuit = _pendingManualAnnouncementPursuit;

                _pendingManualAnnouncementCounts.Clear();
                _pendingManualAnnouncementCode = ManualRequestCode.Code1;
                _pendingManualAnnouncementPursuit = false;
            }

            AnnounceDispatchBatch(successCounts, responseCode, isPursuit);
        }

        /// <summary>
        /// Announces one unit straight away, bypassing the 650 ms batching window.
        /// </summary>
        internal static void AnnounceSingleDispatch(ResponseUnitKind unitKind, ManualRequestCode responseCode, bool isPursuit)
        {
            var successCounts = new Dictionary<ResponseUnitKind, int>
            {
                { unitKind, 1 }
            };

            AnnounceDispatchBatch(successCounts, responseCode, isPursuit);
        }

        /// <summary>
        /// Does nothing for a null or empty map, or when the counts sum to zero or less. When
        /// ReadOutUnits is on, it shows a count notification, logs a per-unit callsign list, plays
        /// scanner audio and schedules an arrival message. When it is off, only a short summary is
        /// shown. Callsigns are generated afresh for each announcement.
        /// </summary>
        internal static void AnnounceDispatchBatch(IDictionary<ResponseUnitKind, int> successCounts, ManualRequestCode responseCode, bool isPursuit)
        {
            if (successCounts == null || successCounts.Count == 0)
            {
                return;
            }

            int totalUnits = successCounts.Values.Sum();
            if (totalUnits <= 0)
            {
                return;
            }

            // The readout list can hold fewer entries than totalUnits, because unit kinds without
            // a case in BuildDispatchReadoutUnits add nothing.
            var units = BuildDispatchReadoutUnits(successCounts);
            if (Config != null && Config.ReadOutUnits)
            {
                Notify(BuildDispatchReadout(units, totalUnits, isPursuit));
                var unitList = BuildDispatchUnitListNotification(units, isPursuit);
                if (!string.IsNullOrWhiteSpace(unitList))
                {
                    Logging.PrLog.Info(unitList);
                }
                TryPlayDispatchAudio(units, responseCode);
                ScheduleArrivalReadout(units, totalUnits, isPursuit);
                return;
            }

            Notify(BuildFallbackDispatchSummary(successCounts, totalUnits, isPursuit));
        }

        /// <summary>
        /// Patrol, SWAT and state patrol units get a beat-word-number callsign. Ambulance, fire and
        /// coroner units get a service prefix plus a number from 1 to 16, since Random.Next's upper
        /// bound is exclusive. Any other kind becomes its enum name in upper case. The nested lock
        /// taken in GenerateDispatchCallsign does not deadlock because Monitor locks are re-entrant
        /// on the same thread.
        /// </summary>
        public static string GenerateManagedUnitDisplayName(ResponseUnitKind unitKind)
        {
            lock (_callsignSync)
            {
                switch (unitKind)
                {
                    case ResponseUnitKind.Patrol:
                    case ResponseUnitKind.Swat:
                    case ResponseUnitKind.StatePatrol:
                        return GenerateDispatchCallsign(unitKind);
                    case ResponseUnitKind.Ambulance:
                        string ambulancePrefix = _callsignRules != null ? _callsignRules.GetServicePrefix(ResponseUnitKind.Ambulance, _callsignRandom) : "EMS";
                        return ambulancePrefix + "-" + _callsignRandom.Next(1, 17);
                    case ResponseUnitKind.Firetruck:
                        string firePrefix = _callsignRules != null ? _callsignRules.GetServicePrefix(ResponseUnitKind.Firetruck, _callsignRandom) : "FIRE";
                        return firePrefix + "-" + _callsignRandom.Next(1, 17);
                    case ResponseUnitKind.Coroner:
                        string coronerPrefix = _callsignRules != null ? _callsignRules.GetServicePrefix(ResponseUnitKind.Coroner, _callsignRandom) : "CORONER";
                        return coronerPrefix + "-" + _callsignRandom.Next(1, 17);
                    default:
                        return unitKind.ToString().ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// The beat is 1 to 9 and the unit number 10 to 24, both with exclusive upper bounds.
        /// Without callsign rules the word comes from CallsignWords, giving a result such as
        /// "4-ADAM-17"; with rules, the rule set picks a word for the unit kind.
        /// </summary>
        private static string GenerateDispatchCallsign(ResponseUnitKind unitKind)
        {
            lock (_callsignSync)
            {
                int beatNumber = _callsignRandom.Next(1, 10);
                string word = _callsignRules != null
                    ? _callsignRules.GetWordPoolValue(unitKind, _callsignRandom)
                    : CallsignWords[_callsignRandom.Next(0, CallsignWords.Length)];
                int unitNumber = _callsignRandom.Next(10, 25);

                return string.Format("{0}-{1}-{2}", beatNumber, word, unitNumber);
            }
        }

        /// <summary>
        /// Expands each kind's count into one entry per unit, walking the kinds in ascending enum
        /// order. Police kinds get a callsign split on '-' into three audio tokens (beat, word,
        /// number) and are marked for the scanner. Service kinds get separate prefix and suffix
        /// tokens and are not marked for the scanner.
        /// </summary>
        private static List<DispatchReadoutUnit> BuildDispatchReadoutUnits(IDictionary<ResponseUnitKind, int> successCounts)
        {
            var units = new List<DispatchReadoutUnit>();
            foreach (var pair in successCounts.OrderBy(x => x.Key))
            {
                for (int i = 0; i < pair.Value; i++)
                {
                    switch (pair.Key)
                    {
                        // Patrol and state patrol share one case; the unit kind is passed through
                        // so the rule set can choose a word pool for each kind.
                        case ResponseUnitKind.Patrol:
                        case ResponseUnitKind.StatePatrol:
                        {
                            string displayName = GenerateDispatchCallsign(pair.Key);
                            units.Add(new DispatchReadoutUnit
                            {
                                DisplayName = displayName,
                                ScannerToken = displayName.Replace("-", " "),
                                IncludeInScanner = true,
                                AudioTokens = new[]
                                {
                                    displayName.Split('-')[0],
                                    displayName.Split('-')[1],
                                    displayName.Split('-')[2]
                                }
                            });
                            break;
                        }
                        case ResponseUnitKind.Swat:
                        {
                            string displayName = GenerateDispatchCallsign(ResponseUnitKind.Swat);
                            units.Add(new DispatchReadoutUnit
                            {
                                DisplayName = displayName,
                                ScannerToken = displayName.Replace("-", " "),
                                IncludeInScanner = true,
                                AudioTokens = new[]
                                {
                                    displayName.Split('-')[0],
                                    displayName.Split('-')[1],
                                    displayName.Split('-')[2]
                                }
                            });
                            break;
                        }
                        case ResponseUnitKind.Ambulance:
                        {
                            string prefix = _callsignRules != null ? _callsignRules.GetServicePrefix(ResponseUnitKind.Ambulance, _callsignRandom) : "EMS";
                            // Same numbering as GenerateManagedUnitDisplayName: a suffix from 1 to
                            // 16 appended to the prefix chosen by the rule set, or to "EMS" when
                            // no rules are loaded.
                            string suffix = _callsignRandom.Next(1, 17).ToString();
                            units.Add(new DispatchReadoutUnit
                            {
                                DisplayName = prefix + "-" + suffix,
                                IncludeInScanner = false,
                                AudioTokens = new[]
                                {
                                    prefix,
                                    suffix
                                }
                            });
                            break;
                        }
                        case ResponseUnitKind.Firetruck:
                        {
                            string prefix = _callsignRules != null ? _callsignRules.GetServicePrefix(ResponseUnitKind.Firetruck, _callsignRandom) : "FIRE";
                            string suffix = _callsignRandom.Next(1, 17).ToString();
                            units.Add(new DispatchReadoutUnit
                            {
                                DisplayName = prefix + "-" + suffix,
                                IncludeInScanner = false,
                                AudioTokens = new[]
                                {
                                    prefix,
                                    suffix
                                }
                            });
                            break;
                        }
                        case ResponseUnitKind.Coroner:
                        {
                            string prefix = _callsignRules != null ? _callsignRules.GetServicePrefix(ResponseUnitKind.Coroner, _callsignRandom) : "CORONER";
                            string suffix = _callsignRandom.Next(1, 17).ToString();
                            units.Add(new DispatchReadoutUnit
                            {
                                DisplayName = prefix + "-" + suffix,
                                IncludeInScanner = false,
                                AudioTokens = new[]
                                {
                                    prefix,
                                    suffix
                                }
                            });
                            break;
                        }
                    }
                }
            }

            return units;
        }

        /// <summary>
        /// Plural follows totalUnits. Example: 3 outside a pursuit gives "Dispatch: 3 units en
        /// route.", while 1 in a pursuit gives "Dispatch: 1 unit to the pursuit."
        /// </summary>
        private static string BuildDispatchReadout(IReadOnlyList<DispatchReadoutUnit> units, int totalUnits, bool isPursuit)
        {
            return isPursuit
                ? string.Format("Dispatch: {0} unit{1} to the pursuit.", totalUnits, totalUnits == 1 ? string.Empty : "s")
                : string.Format("Dispatch: {0} unit{1} en route.", totalUnits, totalUnits == 1 ? string.Empty : "s");
        }

        /// <summary>
        /// The header names the incident by its friendly name, falling back to the callout name.
        /// Each callsign goes on its own line using RAGE's ~n~ line break. AnnounceDispatchBatch
        /// writes the result to the log, not to a notification. Returns null when there are no
        /// units.
        /// </summary>
        private static string BuildDispatchUnitListNotification(IReadOnlyList<DispatchReadoutUnit> units, bool isPursuit)
        {
            if (units == null || units.Count == 0)
            {
                return null;
            }

            string incidentName = CalloutTracker != null
                ? (CalloutTracker.CurrentFriendlyName ?? CalloutTracker.CurrentCalloutName)
                : null;
            var builder = new System.Text.StringBuilder();
            builder.Append("Dispatch: ");

            if (!string.IsNullOrWhiteSpace(incidentName))
            {
                builder.Append(isPursuit ? "Pursuit units for " : "Units assigned to ");
                builder.Append(incidentName);
                builder.Append(":");
            }
            else
            {
                builder.Append(isPursuit ? "Pursuit units assigned:" : "Units assigned:");
            }

            foreach (var unit in units)
            {
                builder.Append("~n~");
                builder.Append(unit.DisplayName);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Example: 1 unit gives "Backup sent.", while 4 units in a pursuit give "Pursuit support
        /// sent: 4."
        /// </summary>
        private static string BuildFallbackDispatchSummary(IDictionary<ResponseUnitKind, int> successCounts, int totalUnits, bool isPursuit)
        {
            if (totalUnits == 1)
            {
                return isPursuit ? "Pursuit support sent." : "Backup sent.";
            }

            return isPursuit
                ? string.Format("Pursuit support sent: {0}.", totalUnits)
                : string.Format("Backup sent: {0}.", totalUnits);
        }

        /// <summary>
        /// The wait grows by 1.5 s per unit, capped at 9 s, in a pursuit (12 to 21 s), and by 2 s
        /// per unit, capped at 12 s, otherwise (18 to 30 s). Example: 4 non-pursuit units wait
        /// 18000 + 8000 = 26000 ms. The lead unit named in the message is the first readout entry,
        /// which belongs to the lowest unit kind.
        /// </summary>
        private static void ScheduleArrivalReadout(IReadOnlyList<DispatchReadoutUnit> units, int totalUnits, bool isPursuit)
        {
            GameFiber.StartNew(() =>
            {
                int delay = isPursuit
                    ? 12000 + System.Math.Min(9000, totalUnits * 1500)
                    : 18000 + System.Math.Min(12000, totalUnits * 2000);

                GameFiber.Sleep(delay);

                // Checked after the sleep so that a plugin shut down during the wait shows
                // nothing.
                if (!_isRunning || units == null || units.Count == 0)
                {
                    return;
                }

                string leadUnit = units[0].DisplayName;
                string arrivalReadout = isPursuit
                    ? (totalUnits <= 1
                        ? string.Format("Dispatch: {0}, closing in.", leadUnit)
                        : string.Format("Dispatch: {0} and additional units closing in.", leadUnit))
                    : (totalUnits <= 1
                        ? string.Format("Dispatch: {0}, almost on scene.", leadUnit)
                        : string.Format("Dispatch: {0} and additional units almost on scene.", leadUnit));

                Notify(arrivalReadout);
            }, "CalloutResponse.ArrivalReadout");
        }

        /// <summary>
        /// Maps the response code to a scanner line. Code 2 and Code 3 have their own lines, and
        /// every other value uses the Code 1 line. Playback runs on its own fiber and any exception
        /// is swallowed, so a scanner failure cannot interrupt the announcement.
        /// </summary>
        private static void TryPlayDispatchAudio(IReadOnlyList<DispatchReadoutUnit> units, ManualRequestCode responseCode)
        {
            if (Config == null || !Config.ReadOutUnits || units == null || units.Count == 0)
            {
                return;
            }

            string suffix;
            switch (responseCode)
            {
                case ManualRequestCode.Code3:
                    suffix = "UNITS_RESPOND_CODE_03_01";
                    break;
                case ManualRequestCode.Code2:
                    suffix = "UNITS_RESPOND_CODE_02_01";
                    break;
                default:
                    suffix = "UNITS_RESPOND_CODE_01_01";
                    break;
            }

            GameFiber.StartNew(() =>
            {
                try
                {
                    Functions.PlayScannerAudio("ASSISTANCE_REQUIRED_01 " + suffix);
                }
                catch
                {
                    // Ignore audio failures.
                }
            }, "CalloutResponse.ScannerAudio");
        }

        /// <summary>
        /// Shows the on-screen notification when no config is loaded or when ShowNotifications is
        /// on, and always writes the message to the log. The ~b~ and ~s~ codes colour the title.
        /// </summary>
        internal static void Notify(string message)
        {
            if (Config == null || Config.ShowNotifications)
            {
                Game.DisplayNotification("~b~Callout Response~s~~n~" + message);
            }

            Logging.PrLog.Info(message);
        }

        /// <summary>
        /// With DispatchDebug on, the message is shown and logged through Notify; otherwise it only
        /// goes to the log.
        /// </summary>
        internal static void DebugNotify(string message)
        {
            if (Config != null && Config.DispatchDebug)
            {
                Notify(message);
                return;
            }

            Logging.PrLog.Info(message);
        }

        /// <summary>
        /// Uses reflection to find the public static methods declared on ConsoleCommands that carry
        /// RAGE's ConsoleCommandAttribute, registers them in one call and logs their names. Errors
        /// are logged through Game.LogTrivial and leave the flag false.
        /// </summary>
        private static void RegisterConsoleCommands()
        {
            if (_consoleCommandsRegistered)
            {
                return;
            }

            try
            {
                var commandMethods = typeof(ConsoleCommands)
                    .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly)
                    .Where(m => m.GetCustomAttributes(typeof(Rage.Attributes.ConsoleCommandAttribute), false).Length > 0)
                    .ToArray();

                if (commandMethods.Length == 0)
                {
                    Game.LogTrivial("[CalloutResponse] No console command methods were found to register.");
                    return;
                }

                Game.AddConsoleCommands(commandMethods);
                _consoleCommandsRegistered = true;
                string commandNames = string.Join(", ", commandMethods.Select(m => m.Name));
                Game.LogTrivial("[CalloutResponse] Registered console commands: " + commandNames);
            }
            catch (System.Exception ex)
            {
                Game.LogTrivial("[CalloutResponse] Console command registration failed: " + ex);
            }
        }

        /// <summary>
        /// Toggles the config menu only on the tick where the key combination goes from up to down.
        /// Holding the keys therefore toggles once. When the menu or config is missing or the
        /// hotkey is disabled, the edge state is reset so stale state cannot cause a toggle later.
        /// </summary>
        private static void ProcessConfigMenuHotkey()
        {
            if (Config == null || _configMenu == null)
            {
                _wasConfigMenuHotkeyDown = false;
                return;
            }

            if (Config.ConfigMenuKey == Keys.None)
            {
                _wasConfigMenuHotkeyDown = false;
                return;
            }

            bool modifierOk = Config.ConfigMenuModifierKey == Keys.None || IsModifierKeyDown(Config.ConfigMenuModifierKey);
            bool isDown = IsKeyCurrentlyDown(Config.ConfigMenuKey) && modifierOk;

            if (isDown && !_wasConfigMenuHotkeyDown)
            {
                if (_configMenu.IsVisible)
                {
                    _configMenu.Hide();
                }
                else
                {
                    _configMenu.Hide();
                    _configMenu.Show();
                }
            }

            _wasConfigMenuHotkeyDown = isDown;
        }

        /// <summary>
        /// Throttled to one file check per LiveReloadCheckIntervalMs. The next check is scheduled
        /// before the timestamp is read, so a missing or unreadable file is not polled on every
        /// frame. A reload runs only when the write time is strictly newer than the last one
        /// applied, and ReloadConfig then records the new time.
        /// </summary>
        private static void ProcessLiveReload()
        {
            if (Config == null)
            {
                return;
            }

            if (System.DateTime.UtcNow < _nextLiveReloadCheckUtc)
            {
                return;
            }

            _nextLiveReloadCheckUtc = System.DateTime.UtcNow.AddMilliseconds(Config.LiveReloadCheckIntervalMs);

            var currentWriteUtc = GetConfigWriteTimeUtc();
            if (currentWriteUtc == System.DateTime.MinValue || currentWriteUtc <= _lastKnownConfigWriteUtc)
            {
                return;
            }

            ReloadConfig();
            Logging.PrLog.Info("Callout Response config live reloaded from disk.");
        }

        /// <summary>
        /// Returns DateTime.MinValue when the INI is missing or its timestamp cannot be read.
        /// ProcessLiveReload treats that value as "nothing to reload".
        /// </summary>
        private static System.DateTime GetConfigWriteTimeUtc()
        {
            try
            {
                return System.IO.File.Exists(PrPaths.IniPath)
                    ? System.IO.File.GetLastWriteTimeUtc(PrPaths.IniPath)
                    : System.DateTime.MinValue;
            }
            catch (System.Exception ex)
            {
                Logging.PrLog.Error("Unable to read Callout Response config timestamp: " + ex);
                return System.DateTime.MinValue;
            }
        }

        /// <summary>
        /// Edge flag so that death cleanup runs once per death instead of on every frame the player
        /// stays dead.
        /// </summary>
        private static bool _wasPlayerDead;

        /// <summary>
        /// Win32 call used by IsKeyCurrentlyDown when RAGE's key query reports the key up or fails.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Runs cleanup once, on the first tick the player is seen dead: it hides the manual menu,
        /// asks providers to dismiss their responders and clears the responder tracker. The flag
        /// resets as soon as the player is alive again. Errors while reading player state count as
        /// alive.
        /// </summary>
        private static void ProcessPlayerDeathCleanup()
        {
            bool isPlayerDead = false;

            try
            {
                isPlayerDead = Game.LocalPlayer != null &&
                               Game.LocalPlayer.Character &&
                               Game.LocalPlayer.Character.IsDead;
            }
            catch
            {
                isPlayerDead = false;
            }

            if (!isPlayerDead)
            {
                _wasPlayerDead = false;
                return;
            }

            if (_wasPlayerDead)
            {
                return;
            }

            _wasPlayerDead = true;
            _manualBackupMenu?.Hide();

            string statusMessage;
            if (TryDismissAllKnownResponders(out statusMessage))
            {
                Logging.PrLog.Info(statusMessage + " after player death.");
            }

            ClearTrackedResponders();
        }

        /// <summary>
        /// Any exception during initialization logs it, shows a failure notification and returns
        /// before the loop, so nothing else in the plugin runs. The setup order matters: config is
        /// loaded before providers, which read it, CalloutTracker and ResponderTracker exist before
        /// AutoBackupDispatcher receives them, and the MenuPool exists before the menus that take
        /// it.
        /// </summary>
        private static void Run()
        {
            try
            {
                _isRunning = true;
                PrPaths.EnsurePluginDirectory();
                Config = PrConfig.Load();
                _callsignRules = Audio.CallsignRuleSet.Load();
                ReloadPriorityData();
                ReloadProviders();
                _lastKnownConfigWriteUtc = GetConfigWriteTimeUtc();
                _nextLiveReloadCheckUtc = System.DateTime.UtcNow.AddMilliseconds(Config != null ? Config.LiveReloadCheckIntervalMs : 1000);

                CalloutTracker = new CalloutTracker();
                CalloutTracker.Start();

                ResponderTracker = new ResponderTracker();
                _globalResponderBehaviorController = new GlobalResponderBehaviorController();

                _menuPool = new MenuPool();
                _manualBackupMenu = new ManualBackupMenu(_menuPool);
                _configMenu = new ConfigMenu(_menuPool);
                _autoBackupDispatcher = new AutoBackupDispatcher(CalloutTracker, ResponderTracker);

                Notify("Callout Response loaded. Use CRConfig or CalloutConfig in the console.");

                if (PrPaths.IsLegacyDllPresent())
                {
                    DebugNotify("Legacy PriorityResponse.Core.dll detected. Remove the old DLL after confirming CalloutResponse.dll is installed to avoid duplicate plugin loads.");
                }

                Logging.PrLog.Info("Callout Response initialization completed.");
            }
            catch (System.Exception ex)
            {
                Logging.PrLog.Error("Initialization failed: " + ex);
                Game.DisplayNotification("~r~Callout Response failed to load.~n~Check RagePluginHook.log.");
                return;
            }

            // Tick order: live reload comes first so the rest of the tick sees fresh config.
            // Callout refresh and death cleanup follow, then each provider that implements
            // IBackupUnitRuntimeProvider ticks its managed units. Responder behaviour, the menus
            // and the auto dispatcher come next, and MenuPool.ProcessMenus runs last.
            // GameFiber.Yield hands control back once per frame.
            while (_isRunning)
            {
                try
                {
                    ProcessLiveReload();
                    ProcessConfigMenuHotkey();

                    if (CalloutTracker != null)
                    {
                        CalloutTracker.ForceRefresh();
                    }

                    ProcessPlayerDeathCleanup();

                    if (Providers != null)
                    {
                        foreach (var runtimeProvider in Providers.OfType<IBackupUnitRuntimeProvider>())
                        {
                            runtimeProvider.TickManagedUnits();
                        }
                    }

                    if (_globalResponderBehaviorController != null)
                    {
                        _globalResponderBehaviorController.Update();
                    }

                    if (_manualBackupMenu != null)
                    {
                        _manualBackupMenu.Process();
                    }

                    if (_autoBackupDispatcher != null)
                    {
                        _autoBackupDispatcher.Update();
                    }

                    if (_configMenu != null)
                    {
                        _configMenu.Process();
                    }

                    if (_menuPool != null)
                    {
                        _menuPool.ProcessMenus();
                    }

                    GameFiber.Yield();
                }
                catch (System.Exception ex)
                {
                    // A ThreadAbortException during shutdown ends the fiber quietly. Other errors
                    // are logged and the loop pauses 1 s before the next tick, so a repeating
                    // failure does not flood the log every frame. If that sleep itself throws, the
                    // fiber stops.
                    if (ex is System.Threading.ThreadAbortException)
                    {
                        Logging.PrLog.Info("Callout Response main fiber aborted during shutdown.");
                        return;
                    }

                    Logging.PrLog.Error("Main loop error: " + ex);
                    if (!_isRunning)
                    {
                        return;
                    }

                    try
                    {
                        GameFiber.Sleep(1000);
                    }
                    catch (System.Exception sleepEx)
                    {
                        Logging.PrLog.Info("Callout Response main fiber stopped during termination: " + sleepEx.Message);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// One entry per announced unit, built by BuildDispatchReadoutUnits. DisplayName feeds the
        /// logged unit list and the arrival message; the scanner and audio fields hold the callsign
        /// split into its parts.
        /// </summary>
        private sealed class DispatchReadoutUnit
        {
            public string DisplayName { get; set; }
            public string ScannerToken { get; set; }
            public bool IncludeInScanner { get; set; }
            public IReadOnlyList<string> AudioTokens { get; set; }
        }
    }
}
