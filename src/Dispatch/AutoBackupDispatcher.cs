/*
 * Turns an accepted callout or an active pursuit into backup requests sent through a backup
 * provider, driven by Update on every call. For a callout, a plan is built from the matched
 * priority tier and the profile's service counts, trimmed to the free responder slots, and queued
 * until the player is close enough. It is then sent on a fiber directly, through a two-stage Y/N
 * roll-in prompt, or with some units held at staging points until the player nears the scene. For
 * a pursuit, the player is asked once whether ambient backup may help, and then an initial wave
 * and timed escalation waves follow. Dispatch fibers compare a token copied at launch against the
 * live token and stop once a newer plan or an end handler has bumped it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalloutResponse.Core.Bootstrap;
using CalloutResponse.Core.Callouts;
using CalloutResponse.Core.Configuration;
using CalloutResponse.Core.Incidents;
using CalloutResponse.Core.Logging;
using CalloutResponse.Core.Matching;
using CalloutResponse.Core.Providers;
using CalloutResponse.Core.Responders;
using LSPD_First_Response.Mod.API;
using Rage;

namespace CalloutResponse.Core.Dispatch
{
    /// <summary>
    /// Holds all dispatch state between calls of Update. The ExecutePlan, ExecuteStagedRollInPlan
    /// and ExecutePursuitPlan fibers started here read _dispatchToken, _pursuitDispatchToken and
    /// _responderTracker while later Update calls keep changing them, so those fields are the only
    /// link between a running fiber and the current situation.
    /// </summary>
    internal sealed class AutoBackupDispatcher
    {
        /// <summary>
        /// Supplies the callout signature that decides when a new plan is queued. Its
        /// HasAcceptedCallout is also checked by the fibers and the roll-in prompt, which stop once
        /// the callout is gone.
        /// </summary>
        private readonly CalloutTracker _calloutTracker;
        /// <summary>
        /// ActiveRequestedCount is compared with MaxActiveResponders before every single request
        /// and inside CapPlanToAvailableSlots. Every successful request is registered here, so the
        /// count grows as units go out and is cleared when a callout ends without a pursuit.
        /// </summary>
        private readonly ResponderTracker _responderTracker;
        /// <summary>
        /// One shared generator drives patrol counts, the state/local agency mix, the Medium tier's
        /// Code 1/Code 2 coin flip, escalation timing and the random heading of distance-ring
        /// staging points.
        /// </summary>
        private readonly Random _random = new Random();

        /// <summary>
        /// Signature of the callout whose plan was last queued. Update queues a new plan only when
        /// the tracker's signature differs from this one, ignoring case. HandleCalloutEnded sets it
        /// to null, so a later callout with the same signature is queued again.
        /// </summary>
        private string _activeSignature;
        /// <summary>
        /// Pursuit signature whose initial wave has been handled. Equality with the live pursuit
        /// signature makes TryDispatchInitialPursuitBackup act once per pursuit, and it is the
        /// precondition for any escalation wave.
        /// </summary>
        private string _pursuitDispatchSignature;
        /// <summary>
        /// Bumped for each queued plan and on callout end. ExecutePlan and ExecuteStagedRollInPlan
        /// compare their captured copy before every unit and return as soon as it differs, so units
        /// from an abandoned plan stop going out.
        /// </summary>
        private uint _dispatchToken;
        /// <summary>
        /// Same role for the pursuit fibers. It is bumped when tracking starts, before each wave
        /// and when the pursuit ends, so an older wave stops at its next unit once a newer one
        /// starts.
        /// </summary>
        private uint _pursuitDispatchToken;
        /// <summary>
        /// Makes HandleCalloutEnded do its cleanup once per callout end, even though Update calls
        /// it on every pass without a callout. QueueDispatch resets it for the next callout.
        /// </summary>
        private bool _cleanupHandled;
        /// <summary>
        /// Plan waiting for the player to come within range. Started marks it as handed off to the
        /// prompt or to a fiber, so it is not released a second time while the object stays
        /// referenced.
        /// </summary>
        private PendingAutoDispatch _pendingDispatch;
        /// <summary>
        /// DateTime.MinValue means no escalation is scheduled. The escalation check treats that
        /// value as "not yet", not as a time long past.
        /// </summary>
        private DateTime _nextPursuitEscalationAtUtc = DateTime.MinValue;
        /// <summary>
        /// DateTime.MinValue means no automatic update is scheduled. It is set 15 s ahead when
        /// tracking starts and then PursuitUpdateIntervalSeconds ahead after each update.
        /// </summary>
        private DateTime _nextPursuitUpdateAtUtc = DateTime.MinValue;
        /// <summary>
        /// Waves sent so far, compared against GetPursuitMaxEscalations. The initial wave counts as
        /// wave 1 only when escalation is enabled; setting it to the maximum is how further waves
        /// are shut off.
        /// </summary>
        private int _pursuitEscalationsTriggered;
        /// <summary>
        /// Signature of the pursuit being tracked, or null when none is. A change restarts all
        /// per-pursuit state, and HandlePursuitEnded uses a blank value to tell that nothing needs
        /// resetting.
        /// </summary>
        private string _activePursuitSignature;

        /// <summary>
        /// While DecisionKnown is false, the Y/N question is still open and no pursuit units go
        /// out. Accepted is only read once DecisionKnown is true.
        /// </summary>
        private bool _pursuitSupportDecisionKnown;
        private bool _pursuitSupportAccepted;
        /// <summary>
        /// Set on the first pass of an undecided pursuit. That pass only shows the prompt; key
        /// presses are read from later passes.
        /// </summary>
        private bool _pursuitPromptDisplayed;
        /// <summary>
        /// Notification id for the pursuit prompt. It is only meaningful while the Active flag is
        /// set, and it is removed before every re-show so that at most one copy is tracked.
        /// </summary>
        private uint _pursuitSupportPromptNotificationId;
        private bool _pursuitSupportPromptNotificationActive;
        /// <summary>
        /// Expires is when the unanswered prompt is shown again, every PromptRefreshSeconds. Ready
        /// is 100 ms after the first show, before which keys are ignored.
        /// </summary>
        private DateTime _pursuitSupportPromptExpiresAtUtc = DateTime.MinValue;
        private DateTime _pursuitSupportPromptReadyAtUtc = DateTime.MinValue;

        /// <summary>
        /// Roll-in package waiting for a Y/N answer, or null when none is pending. Its PendingCount
        /// also reduces the free slots in CapPlanToAvailableSlots.
        /// </summary>
        private PendingStagedRollIn _pendingStagedRollIn;
        /// <summary>
        /// Notification id and flag for the roll-in prompt, handled the same way as the pursuit
        /// prompt's pair.
        /// </summary>
        private uint _stagedRollInPromptNotificationId;
        private bool _stagedRollInPromptNotificationActive;
        /// <summary>
        /// Key states seen on the previous pass. Y or N acts only on the pass where the key goes
        /// down, so a key still held after answering the law stage does not also answer the
        /// services stage.
        /// </summary>
        private bool _stagedRollInWasYDown;
        private bool _stagedRollInWasNDown;

        /// <summary>
        /// Units held at staging points until their release rule allows a request.
        /// ProcessStagedDispatches polls them on every pass and removes those that are released or
        /// null.
        /// </summary>
        private readonly List<StagedDispatchRequest> _stagedDispatches = new List<StagedDispatchRequest>();
        /// <summary>
        /// Preview blips for a queued plan or for the current roll-in stage. They are owned here
        /// and deleted only by ClearPendingStagingPreview.
        /// </summary>
        private readonly List<Blip> _pendingStagingPreviewBlips = new List<Blip>();
        /// <summary>
        /// Ready and expiry gates for the roll-in prompt. The ready delay is 100 ms for the first
        /// stage and 250 ms when switching to the services stage.
        /// </summary>
        private DateTime _stagedRollInPromptReadyAtUtc = DateTime.MinValue;
        private DateTime _stagedRollInPromptExpiresAtUtc = DateTime.MinValue;
        /// <summary>
        /// Ids handed to staged requests, starting at 1 and increasing by one per held unit.
        /// </summary>
        private int _nextStagedDispatchId = 1;

        private const int PursuitSupportPromptSeconds = 10;
        private const int StagedRollInPromptSeconds = 30;
        /// <summary>
        /// Seconds between re-shows of either prompt while it stays unanswered; neither prompt ever
        /// times out.
        /// </summary>
        private const int PromptRefreshSeconds = 6;
        /// <summary>
        /// Seconds between "pursuit continuing" notices after the first one.
        /// </summary>
        private const int PursuitUpdateIntervalSeconds = 60;

        /// <summary>
        /// Hospital points searched for the one nearest the scene when ambulances stage at the
        /// nearest facility.
        /// </summary>
        private static readonly Vector3[] HospitalStagingPoints =
        {
            new Vector3(294.5f, -1448.5f, 29.9f),
            new Vector3(1151.7f, -1529.4f, 35.4f),
            new Vector3(1839.6f, 3672.9f, 34.3f),
            new Vector3(-247.7f, 6331.2f, 32.4f),
            new Vector3(-449.5f, -340.8f, 34.5f)
        };

        /// <summary>
        /// Fire station points used for firetrucks on fire calls, and for ambulances when a station
        /// is nearer to the scene than every hospital.
        /// </summary>
        private static readonly Vector3[] FireStationStagingPoints =
        {
            new Vector3(1200.1f, -1460.5f, 34.9f),
            new Vector3(215.8f, -1642.5f, 29.7f),
            new Vector3(-635.4f, -121.2f, 39.0f),
            new Vector3(1693.2f, 3586.8f, 35.6f),
            new Vector3(-379.1f, 6118.7f, 31.8f),
            new Vector3(-1032.7f, -2384.1f, 20.2f)
        };

        /// <summary>
        /// Decides how a held unit is released. ShouldHoldRequestAtStaging only ever assigns
        /// SceneSafe; any other value releases as soon as the minimum hold time has passed.
        /// </summary>
        private enum StagedReleasePolicy
        {
            None = 0,
            SceneSafe = 1
        }

        /// <summary>
        /// One unit held back. ScenePosition is the target resolved when the unit was held and is
        /// used for the release distance and for facing. DispatchPosition is the staggered point
        /// handed to the provider. StagingPosition is where the spawned vehicle is moved to.
        /// </summary>
        private sealed class StagedDispatchRequest
        {
            public int Id;
            public string Signature;
            public DispatchUnitRequest Request;
            public Vector3 ScenePosition;
            public Vector3 DispatchPosition;
            public Vector3 StagingPosition;
            public DateTime CreatedUtc;
            /// <summary>
            /// CreatedUtc plus GetStagingMinimumHoldSeconds; no release is considered before this
            /// time.
            /// </summary>
            public DateTime EarliestReleaseUtc;
            public StagedReleasePolicy ReleasePolicy;
            public string Label;
            public Blip Blip;
            /// <summary>
            /// Set after a successful release. Released or null entries are dropped on the next
            /// pass of ProcessStagedDispatches.
            /// </summary>
            public bool Released;
        }

        /// <summary>
        /// Stage order of a roll-in: law first, then services. A package without law units starts
        /// directly at Services.
        /// </summary>
        private enum StagedRollInStage
        {
            Law = 0,
            Services = 1
        }

        /// <summary>
        /// A plan split into law and service lists. Each list has a parallel position list whose
        /// entry at the same index is that unit's staging point, or Vector3.Zero when none was
        /// found.
        /// </summary>
        private sealed class PendingStagedRollIn
        {
            public uint Token;
            public string Signature;
            public IncidentSnapshot Snapshot;
            public PriorityTier Priority;
            public string Explanation;
            public List<DispatchUnitRequest> LawRequests = new List<DispatchUnitRequest>();
            public List<DispatchUnitRequest> ServiceRequests = new List<DispatchUnitRequest>();
            public List<Vector3> LawStagingPositions = new List<Vector3>();
            public List<Vector3> ServiceStagingPositions = new List<Vector3>();
            /// <summary>
            /// The stage the prompt currently asks about. It only advances from Law to Services.
            /// </summary>
            public StagedRollInStage CurrentStage;
            public DateTime CreatedUtc;

            /// <summary>
            /// Counts units still waiting on the roll-in prompt; law units stop counting once their
            /// stage is accepted. CapPlanToAvailableSlots subtracts this from the free slots.
            /// Either list may be null and counts as zero.
            /// </summary>
            public int PendingCount =>
                (CurrentStage == StagedRollInStage.Law && LawRequests != null ? LawRequests.Count : 0) +
                (ServiceRequests != null ? ServiceRequests.Count : 0);
        }

        /// <summary>
        /// Plan queued for a callout until the player is close enough. The snapshot captured at
        /// queue time is reused for staging when the plan is released.
        /// </summary>
        private sealed class PendingAutoDispatch
        {
            public uint Token { get; set; }
            public string Signature { get; set; }
            public IncidentSnapshot Snapshot { get; set; }
            public DispatchPlan Plan { get; set; }
            /// <summary>
            /// Copied from RespondRadius when queued, so later config changes do not affect a plan
            /// that is already waiting.
            /// </summary>
            public int TriggerDistance { get; set; }
            public bool Started { get; set; }
        }

        public AutoBackupDispatcher(CalloutTracker calloutTracker, ResponderTracker responderTracker)
        {
            _calloutTracker = calloutTracker;
            _responderTracker = responderTracker;
        }

        /// <summary>
        /// Entry point, called repeatedly. Callout handling runs first, then pursuit handling, then
        /// the roll-in prompt, then the held staged units. A pursuit seen on the same pass can
        /// therefore cancel a queued scene plan only if that plan was not started earlier in the
        /// pass.
        /// </summary>
        public void Update()
        {
            // Built once per pass and passed down. A null snapshot counts as no accepted callout.
            IncidentSnapshot liveSnapshot = EntryPoint.BuildCurrentSnapshot();
            bool acceptedCallout = liveSnapshot != null && liveSnapshot.HasAcceptedCallout;
            bool isPursuit = EntryPoint.IsPursuitActive();

            if (acceptedCallout)
            {
                // With a blank signature nothing is queued or released on this pass, and the
                // callout-ended cleanup does not run either, because that only happens in the else
                // branch.
                string signature = _calloutTracker.BuildSignature();
                if (!string.IsNullOrWhiteSpace(signature))
                {
                    if (!string.Equals(signature, _activeSignature, StringComparison.OrdinalIgnoreCase))
                    {
                        QueueDispatch(signature, liveSnapshot);
                    }

                    // Runs on every pass with an accepted callout and returns early when nothing
                    // is queued or the plan has already started.
                    TryReleasePendingDispatch(liveSnapshot);
                }
            }
            else
            {
                // Called on every pass without an accepted callout; _cleanupHandled keeps the
                // cleanup to once per end.
                HandleCalloutEnded();
            }

            if (isPursuit)
            {
                ProcessActivePursuit(liveSnapshot);
            }
            else
            {
                HandlePursuitEnded();
            }

            // Both run regardless of the callout and pursuit branches. The roll-in prompt drops
            // itself once the callout is gone.
            ProcessStagedRollInPrompt();
            ProcessStagedDispatches(liveSnapshot);
        }

        /// <summary>
        /// Starts a new callout's dispatch. Resetting the pursuit dispatch signature and escalation
        /// count lets a pursuit that continues into this callout send its initial wave again.
        /// </summary>
        private void QueueDispatch(string signature, IncidentSnapshot snapshot)
        {
            _activeSignature = signature;
            _cleanupHandled = false;
            _pursuitDispatchSignature = null;
            _pursuitEscalationsTriggered = 0;
            _nextPursuitEscalationAtUtc = DateTime.MinValue;

            // The cap subtracts responders already active, held staged units and units still
            // waiting on the roll-in prompt from MaxActiveResponders.
            DispatchPlan rawPlan = BuildPlan(snapshot);
            DispatchPlan plan = CapPlanToAvailableSlots(rawPlan);
            // Published before the enabled and empty checks, so the current plan is shown even
            // when nothing will be queued.
            EntryPoint.SetCurrentPlan(plan);

            if (!EntryPoint.Config.AutoBackupEnabled)
            {
                EntryPoint.DebugNotify("Auto backup is disabled.");
                _pendingDispatch = null;
                return;
            }

            if (!plan.HasUnits)
            {
                EntryPoint.DebugNotify(BuildEmptyPlanDebugMessage(snapshot, plan));
                _pendingDispatch = null;
                return;
            }

            // Invalidates any fiber still running for an earlier plan of this dispatcher.
            _dispatchToken++;
            _pendingDispatch = new PendingAutoDispatch
            {
                Token = _dispatchToken,
                Signature = signature,
                Snapshot = snapshot,
                Plan = plan,
                TriggerDistance = EntryPoint.Config.RespondRadius
            };

            // Shows where the units would stage while the plan waits for the player to come close.
            RefreshPendingStagingPreview(snapshot, plan);
            EntryPoint.DebugNotify("Auto backup queued until within " + _pendingDispatch.TriggerDistance + "m of the callout.");
        }

        /// <summary>
        /// Releases the queued plan once a provider exists and, for exact-location providers, once
        /// the player is within TriggerDistance of the dispatch position.
        /// </summary>
        private void TryReleasePendingDispatch(IncidentSnapshot snapshot)
        {
            if (_pendingDispatch == null || _pendingDispatch.Started)
            {
                return;
            }

            if (!_pendingDispatch.Plan.HasUnits)
            {
                _pendingDispatch = null;
                return;
            }

            // Resolved again on every pass. With no provider, the plan stays queued and the debug
            // message repeats on each pass.
            IBackupProvider provider = EntryPoint.ResolveProviderForAutoRequest();
            if (provider == null)
            {
                EntryPoint.DebugNotify("Auto backup still queued: no provider is available.");
                return;
            }

            // Only providers that can target an exact location wait for distance; others release
            // as soon as a provider is available. Example: TriggerDistance 300 with the player 350
            // m away keeps waiting, and at 290 m the plan releases.
            if (provider.Capabilities.SupportsExactLocation)
            {
                // No dispatch position yet, so the plan keeps waiting silently.
                if (!snapshot.HasDispatchPosition)
                {
                    return;
                }

                Vector3 playerPosition = Game.LocalPlayer.Character.Position;
                if (playerPosition.DistanceTo(snapshot.DispatchPosition) > _pendingDispatch.TriggerDistance)
                {
                    return;
                }
            }

            uint token = _pendingDispatch.Token;
            DispatchPlan plan = _pendingDispatch.Plan;
            // Marked before the prompt or fiber starts, so later passes skip it even though
            // _pendingDispatch still references the plan.
            _pendingDispatch.Started = true;

            // In StagedRollIn mode the Y/N prompt takes over the plan and no fiber starts here;
            // the preview blips are replaced by the prompt's own.
            if (BeginStagedRollInPrompt(token, snapshot, plan))
            {
                return;
            }

            // The preview goes before ExecutePlan runs, because ExecutePlan creates its own blips
            // for any units it holds.
            ClearPendingStagingPreview();
            GameFiber.StartNew(() =>
            {
                ExecutePlan(token, snapshot, plan, false);
            }, "CalloutResponse.AutoBackup");
        }


        /// <summary>
        /// Restarts tracking on a signature change, settles the support question, posts periodic
        /// updates, and sends waves only after the player has accepted.
        /// </summary>
        private void ProcessActivePursuit(IncidentSnapshot snapshot)
        {
            string pursuitSignature = BuildPursuitSignature(snapshot);
            if (!string.Equals(pursuitSignature, _activePursuitSignature, StringComparison.OrdinalIgnoreCase))
            {
                BeginPursuitTracking(pursuitSignature);
            }

            // Both run before the acceptance gate; the automatic update checks acceptance itself.
            ProcessPursuitSupportDecision();
            ProcessAutomaticPursuitUpdate();

            if (!_pursuitSupportDecisionKnown || !_pursuitSupportAccepted)
            {
                return;
            }

            // The initial wave runs first. It sets the next escalation time into the future, so
            // the escalation check on the same pass does nothing.
            TryDispatchInitialPursuitBackup(pursuitSignature, snapshot);
            TryDispatchPursuitEscalation(pursuitSignature, snapshot);
        }

        /// <summary>
        /// Resets every per-pursuit field. The token bump stops waves still running from an earlier
        /// pursuit, and the prompt is cleared so the new pursuit asks afresh.
        /// </summary>
        private void BeginPursuitTracking(string pursuitSignature)
        {
            _activePursuitSignature = pursuitSignature;
            _pursuitDispatchSignature = null;
            _pursuitDispatchToken++;
            _pursuitEscalationsTriggered = 0;
            _nextPursuitEscalationAtUtc = DateTime.MinValue;
            // The first automatic update comes 15 s after a pursuit is detected.
            _nextPursuitUpdateAtUtc = DateTime.UtcNow.AddSeconds(15.0);
            _pursuitSupportDecisionKnown = false;
            _pursuitSupportAccepted = false;
            _pursuitPromptDisplayed = false;
            _pursuitSupportPromptExpiresAtUtc = DateTime.MinValue;
            _pursuitSupportPromptReadyAtUtc = DateTime.MinValue;
            ClearPursuitSupportPrompt();

            PrLog.Info("Active pursuit detected by Callout Response.");
        }

        /// <summary>
        /// The signature depends only on the callout name: "Pursuit:" plus the callout name, or
        /// "Pursuit:Standalone" without a callout. Accepting a callout mid-pursuit therefore
        /// changes the signature and restarts tracking, including the Y/N prompt.
        /// </summary>
        private string BuildPursuitSignature(IncidentSnapshot snapshot)
        {
            string calloutName = snapshot != null && snapshot.HasAcceptedCallout
                ? (snapshot.CalloutName ?? snapshot.FriendlyName ?? "Callout")
                : "Standalone";

            return "Pursuit:" + calloutName;
        }

        /// <summary>
        /// With backup disabled, the result is a decline; with prompting turned off, it is an
        /// acceptance; otherwise the Y/N prompt runs until a key is pressed.
        /// </summary>
        private void ProcessPursuitSupportDecision()
        {
            if (_pursuitSupportDecisionKnown)
            {
                return;
            }

            if (!EntryPoint.Config.AmbientPursuitBackupEnabled)
            {
                FinalizePursuitSupportDecision(
                    false,
                    null,
                    "Ambient pursuit backup is disabled. Callout Response will track the pursuit without dispatching support.");
                return;
            }

            if (!EntryPoint.Config.PromptForAmbientPursuitBackup)
            {
                FinalizePursuitSupportDecision(
                    true,
                    null,
                    "Ambient pursuit backup accepted automatically by config. Escalation 1 is eligible immediately.");
                return;
            }

            DateTime now = DateTime.UtcNow;

            // The first pass only shows the prompt and sets the gates. Keys count from 100 ms
            // later, on later passes.
            if (!_pursuitPromptDisplayed)
            {
                _pursuitPromptDisplayed = true;
                _pursuitSupportPromptReadyAtUtc = now.AddMilliseconds(100.0);
                _pursuitSupportPromptExpiresAtUtc = now.AddSeconds(PromptRefreshSeconds);
                ShowPursuitSupportPrompt();
                return;
            }

            if (now < _pursuitSupportPromptReadyAtUtc)
            {
                return;
            }

            // IsKeyDown reads the held state, not a fresh press. Y is tested before N, so holding
            // both counts as yes.
            if (Game.IsKeyDown(Keys.Y))
            {
                FinalizePursuitSupportDecision(
                    true,
                    "Ambient pursuit backup authorized. Escalation 1 deploying.",
                    null);
                return;
            }

            if (Game.IsKeyDown(Keys.N))
            {
                FinalizePursuitSupportDecision(
                    false,
                    "Ambient pursuit backup declined. Callout Response will track the pursuit only.",
                    null);
                return;
            }

            // There is no timeout. The prompt is shown again every PromptRefreshSeconds until Y or
            // N is pressed or the pursuit ends.
            if (now >= _pursuitSupportPromptExpiresAtUtc)
            {
                _pursuitSupportPromptExpiresAtUtc = now.AddSeconds(PromptRefreshSeconds);
                ShowPursuitSupportPrompt();
            }
        }

        /// <summary>
        /// Records the answer and clears the prompt. Setting the escalation time to now makes
        /// escalation eligible at once, though an escalation still needs the initial wave to have
        /// set the pursuit dispatch signature.
        /// </summary>
        private void FinalizePursuitSupportDecision(bool accepted, string notificationMessage, string debugMessage)
        {
            _pursuitSupportDecisionKnown = true;
            _pursuitSupportAccepted = accepted;
            _pursuitPromptDisplayed = false;
            _pursuitSupportPromptExpiresAtUtc = DateTime.MinValue;
            _pursuitSupportPromptReadyAtUtc = DateTime.MinValue;
            _nextPursuitEscalationAtUtc = DateTime.UtcNow;
            ClearPursuitSupportPrompt();

            if (!string.IsNullOrWhiteSpace(notificationMessage))
            {
                EntryPoint.Notify(notificationMessage);
            }

            if (!string.IsNullOrWhiteSpace(debugMessage))
            {
                EntryPoint.DebugNotify(debugMessage);
            }
        }

        /// <summary>
        /// Replaces any earlier notification. If showing it throws, the Active flag stays false, so
        /// the clear step will not try to remove an id that does not exist.
        /// </summary>
        private void ShowPursuitSupportPrompt()
        {
            ClearPursuitSupportPrompt();

            try
            {
                _pursuitSupportPromptNotificationId = Game.DisplayNotification(
                    "~b~Callout Response~s~\n" +
                    "Pursuit detected. Allow ambient backup to assist?\n" +
                    "Press ~g~Y~s~ for yes or ~r~N~s~ for no.");
                _pursuitSupportPromptNotificationActive = true;
            }
            catch
            {
                _pursuitSupportPromptNotificationId = 0;
                _pursuitSupportPromptNotificationActive = false;
            }
        }

        /// <summary>
        /// Removes the notification only when one is active and ignores removal errors. It always
        /// resets the id and flag, so repeated calls are harmless.
        /// </summary>
        private void ClearPursuitSupportPrompt()
        {
            if (_pursuitSupportPromptNotificationActive)
            {
                try
                {
                    Game.RemoveNotification(_pursuitSupportPromptNotificationId);
                }
                catch
                {
                }
            }

            _pursuitSupportPromptNotificationId = 0;
            _pursuitSupportPromptNotificationActive = false;
        }

        /// <summary>
        /// Sends the first wave once per pursuit. The early returns for a missing LSPDFR pursuit or
        /// a missing target leave the signature unmarked, so the attempt repeats on the next pass;
        /// disabled auto backup also keeps it from ever marking.
        /// </summary>
        private void TryDispatchInitialPursuitBackup(string pursuitSignature, IncidentSnapshot snapshot)
        {
            if (!EntryPoint.Config.AutoBackupEnabled)
            {
                return;
            }

            if (string.Equals(_pursuitDispatchSignature, pursuitSignature, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (Functions.GetActivePursuit() == null)
            {
                return;
            }

            bool escalationEnabled = IsPursuitEscalationEnabled();
            int maxEscalations = GetPursuitMaxEscalations();
            // With escalation on and a maximum of 0, the pursuit is marked handled and no wave is
            // ever sent for it.
            if (escalationEnabled && maxEscalations <= 0)
            {
                EntryPoint.DebugNotify("Pursuit escalation is enabled, but Max Escalations is 0. Pursuit support will track only.");
                _pursuitDispatchSignature = pursuitSignature;
                _pursuitEscalationsTriggered = 0;
                _nextPursuitEscalationAtUtc = DateTime.MinValue;
                return;
            }

            DispatchPlan rawPlan = BuildPursuitPlan(snapshot);
            DispatchPlan plan = CapPlanToAvailableSlots(rawPlan);
            // An empty plan, for example with the cap reached or an unmatched profile, still marks
            // the pursuit handled so this method stops retrying.
            if (!plan.HasUnits)
            {
                EntryPoint.DebugNotify("Pursuit escalation 1 contains 0 units for the current pursuit profile.");
                _pursuitDispatchSignature = pursuitSignature;
                // With a maximum of 3 the count becomes 1 and the next wave is scheduled 90–180 s
                // ahead by default; with escalation disabled the count stays 0 and nothing is
                // scheduled.
                _pursuitEscalationsTriggered = escalationEnabled
                    ? Math.Min(1, Math.Max(0, maxEscalations))
                    : 0;
                _nextPursuitEscalationAtUtc = escalationEnabled && _pursuitEscalationsTriggered < maxEscalations
                    ? ComputeNextPursuitEscalationTime()
                    : DateTime.MinValue;
                return;
            }

            Vector3 targetPosition;
            // The target is only checked here as a gate; the fiber resolves its own target before
            // every unit.
            if (!TryResolvePursuitDispatchTarget(out targetPosition))
            {
                EntryPoint.DebugNotify("Pursuit escalation 1 skipped: no pursuit dispatch target was available.");
                return;
            }

            // The pursuit takes precedence. A queued scene plan that has not started is dropped
            // along with its preview, and since the callout signature is unchanged, Update does
            // not queue it again.
            if (_pendingDispatch != null && !_pendingDispatch.Started)
            {
                _pendingDispatch = null;
                ClearPendingStagingPreview();
                EntryPoint.DebugNotify("Cleared queued scene auto backup because an active pursuit is now being handled.");
            }

            _pursuitDispatchSignature = pursuitSignature;
            // The initial wave counts as escalation 1 when escalation is enabled.
            _pursuitEscalationsTriggered = escalationEnabled ? 1 : 0;
            _nextPursuitEscalationAtUtc = escalationEnabled && _pursuitEscalationsTriggered < maxEscalations
                ? ComputeNextPursuitEscalationTime()
                : DateTime.MinValue;
            // Bumped so any wave still running stops before its next unit.
            _pursuitDispatchToken++;
            uint token = _pursuitDispatchToken;
            // Only controls whether the fiber posts the "escalation wave n/m" debug line.
            bool announceAsEscalation = escalationEnabled;

            GameFiber.StartNew(() =>
            {
                ExecutePursuitPlan(token, plan, announceAsEscalation);
            }, "CalloutResponse.PursuitEscalation1");
        }

        /// <summary>
        /// Posts a "pursuit continuing" notice every PursuitUpdateIntervalSeconds, and only after
        /// the player has accepted support.
        /// </summary>
        private void ProcessAutomaticPursuitUpdate()
        {
            if (!EntryPoint.Config.AutomaticPursuitUpdatesEnabled)
            {
                return;
            }

            if (!_pursuitSupportDecisionKnown || !_pursuitSupportAccepted)
            {
                return;
            }

            if (_nextPursuitUpdateAtUtc == DateTime.MinValue || DateTime.UtcNow < _nextPursuitUpdateAtUtc)
            {
                return;
            }

            _nextPursuitUpdateAtUtc = DateTime.UtcNow.AddSeconds(PursuitUpdateIntervalSeconds);
            EntryPoint.Notify("Pursuit update: active pursuit continuing. Units remain advised.");
        }

        /// <summary>
        /// Sends the next wave once the initial wave is done, escalation is enabled, the count is
        /// below the maximum and the scheduled time has passed.
        /// </summary>
        private void TryDispatchPursuitEscalation(string signature, IncidentSnapshot snapshot)
        {
            if (!EntryPoint.Config.AutoBackupEnabled)
            {
                return;
            }

            if (!string.Equals(_pursuitDispatchSignature, signature, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (Functions.GetActivePursuit() == null)
            {
                return;
            }

            if (!IsPursuitEscalationEnabled())
            {
                return;
            }

            int maxEscalations = GetPursuitMaxEscalations();
            // With a maximum of 3, waves run while the count moves 1→2 and 2→3; at 3 they stop.
            if (_pursuitEscalationsTriggered >= maxEscalations)
            {
                return;
            }

            if (_nextPursuitEscalationAtUtc == DateTime.MinValue || DateTime.UtcNow < _nextPursuitEscalationAtUtc)
            {
                return;
            }

            DispatchPlan rawPlan = BuildPursuitPlan(snapshot);
            DispatchPlan plan = CapPlanToAvailableSlots(rawPlan);
            if (!plan.HasUnits)
            {
                // No units available ends escalation for the rest of this pursuit by jumping the
                // count to the maximum.
                _pursuitEscalationsTriggered = maxEscalations;
                EntryPoint.DebugNotify("Pursuit escalation stopped because no additional units are available in the current plan.");
                return;
            }

            Vector3 targetPosition;
            // The count and timer stay unchanged, so the wave is retried on the next pass.
            if (!TryResolvePursuitDispatchTarget(out targetPosition))
            {
                EntryPoint.DebugNotify("Pursuit escalation skipped: no pursuit dispatch target was available.");
                return;
            }

            // The count is incremented before the fiber starts, so the fiber's "wave n/m" message
            // reads the new value.
            _pursuitEscalationsTriggered++;
            _nextPursuitEscalationAtUtc = ComputeNextPursuitEscalationTime();
            _pursuitDispatchToken++;
            uint token = _pursuitDispatchToken;

            GameFiber.StartNew(() =>
            {
                ExecutePursuitPlan(token, plan, true);
            }, "CalloutResponse.PursuitEscalation");
        }

        /// <summary>
        /// Returns the player's position whenever the player character exists, and only otherwise
        /// falls back to the provider's dispatch target.
        /// </summary>
        private bool TryResolvePursuitDispatchTarget(out Vector3 targetPosition)
        {
            targetPosition = Vector3.Zero;

            if (Game.LocalPlayer != null && Game.LocalPlayer.Character)
            {
                targetPosition = Game.LocalPlayer.Character.Position;
                return true;
            }

            IBackupProvider provider = EntryPoint.ResolveProviderForAutoRequest();
            return EntryPoint.TryResolveDispatchTarget(provider, out targetPosition);
        }

        /// <summary>
        /// Runs on a fiber and sends one unit per request with a delay between units. Before each
        /// unit it checks the token, an LSPDFR pursuit, a provider, free responder slots and a
        /// usable target.
        /// </summary>
        private void ExecutePursuitPlan(uint token, DispatchPlan plan, bool isEscalation)
        {
            try
            {
                Dictionary<ResponseUnitKind, int> announcedCounts = new Dictionary<ResponseUnitKind, int>();
                int failedCount = 0;

                for (int index = 0; index < plan.Requests.Count; index++)
                {
                    // A newer wave, the pursuit's end or a missing LSPDFR pursuit stops the loop.
                    // Units already sent stay out, but nothing is announced.
                    if (token != _pursuitDispatchToken || Functions.GetActivePursuit() == null)
                    {
                        return;
                    }

                    IBackupProvider provider = EntryPoint.ResolveProviderForAutoRequest();
                    if (provider == null)
                    {
                        EntryPoint.DebugNotify("No provider is available for pursuit auto dispatch.");
                        return;
                    }

                    // Uses break rather than return, so units sent before the cap was hit are
                    // still announced.
                    if (_responderTracker.ActiveRequestedCount >= EntryPoint.Config.MaxActiveResponders)
                    {
                        EntryPoint.DebugNotify("Max Active Responders reached. Pursuit auto dispatch stopped.");
                        break;
                    }

                    Vector3 targetPosition;
                    if (!TryResolvePursuitDispatchTarget(out targetPosition))
                    {
                        EntryPoint.DebugNotify("Pursuit auto dispatch stopped: a usable pursuit target is unavailable.");
                        return;
                    }

                    DispatchUnitRequest request = plan.Requests[index];
                    // Exact-location providers get a staggered point around the live target, with
                    // slot index+1 and the pursuit flag set; other providers get the target
                    // itself.
                    Vector3 actualRequestPosition = provider.Capabilities.SupportsExactLocation
                        ? EntryPoint.GetStaggeredDispatchTarget(targetPosition, index + 1, true)
                        : targetPosition;

                    string message;
                    bool success = provider.RequestUnit(
                        actualRequestPosition,
                        request.UnitKind,
                        request.ResponseCode,
                        out message);

                    PrLog.Info(message);

                    if (success)
                    {
                        _responderTracker.RegisterRequest(request.UnitKind, provider.DisplayName);
                        int currentCount;
                        announcedCounts.TryGetValue(request.UnitKind, out currentCount);
                        announcedCounts[request.UnitKind] = currentCount + 1;
                    }
                    else
                    {
                        failedCount++;
                    }

                    // The delay comes only between units, never after the last one.
                    if (index < plan.Requests.Count - 1)
                    {
                        GameFiber.Sleep(EntryPoint.GetRecommendedInterUnitDelayMs(request.ResponseCode, false));
                    }
                }

                // Only successful requests are counted. For example, 3 requests with 1 failure
                // announce 2 units.
                int announcedTotal = announcedCounts.Values.Sum();
                if (announcedTotal > 0)
                {
                    EntryPoint.AnnounceDispatchBatch(
                        announcedCounts,
                        GetHighestResponseCode(plan),
                        true);

                    if (isEscalation)
                    {
                        EntryPoint.DebugNotify(string.Format(
                            "Pursuit escalation wave {0}/{1} dispatched.",
                            _pursuitEscalationsTriggered,
                            GetPursuitMaxEscalations()));
                    }
                }
                else if (failedCount > 0)
                {
                    EntryPoint.DebugNotify(string.Format(
                        "Pursuit auto backup failed to dispatch any units. Failed: {0}.",
                        failedCount));
                }
            }
            catch (Exception ex)
            {
                PrLog.Error("Pursuit auto backup dispatch failed: " + ex);
            }
        }


        /// <summary>
        /// Runs once per callout end. It cancels queued, prompted and running callout dispatches,
        /// then either hands everything to an ongoing pursuit or dismisses and forgets responders.
        /// </summary>
        private void HandleCalloutEnded()
        {
            if (_cleanupHandled)
            {
                return;
            }

            _activeSignature = null;
            _cleanupHandled = true;
            // The token bump makes ExecutePlan and ExecuteStagedRollInPlan return before their
            // next unit.
            _dispatchToken++;
            _pendingDispatch = null;
            _pendingStagedRollIn = null;
            ClearStagedRollInPrompt();
            ClearPendingStagingPreview();

            // During a pursuit, responders, the tracker and held staged units are left in place.
            // Since _cleanupHandled is already set, this method will not revisit them until a new
            // plan is queued.
            if (EntryPoint.IsPursuitActive())
            {
                PrLog.Info("Callout ended while a pursuit is active. Pursuit tracking remains active.");
                EntryPoint.SetCurrentPlan(null);
                return;
            }

            // Dismissal is attempted only when configured, and its result is shown only when it
            // succeeds.
            if (EntryPoint.Config.AutoDismissUnitsOnCalloutEnd)
            {
                string dismissResult;
                if (EntryPoint.TryDismissAllKnownResponders(out dismissResult))
                {
                    EntryPoint.DebugNotify(dismissResult);
                }
            }

            // Held units and their blips are cleared, and the tracker is reset after the dismissal
            // attempt.
            ClearStagedDispatches();
            _responderTracker.Clear();
            EntryPoint.SetCurrentPlan(null);
        }

        /// <summary>
        /// Acts only when a pursuit was being tracked. It resets all pursuit state and bumps the
        /// pursuit token, leaving callout state and held staged units untouched.
        /// </summary>
        private void HandlePursuitEnded()
        {
            if (string.IsNullOrWhiteSpace(_activePursuitSignature))
            {
                return;
            }

            PrLog.Info("Active pursuit ended. Pursuit escalation state reset.");
            _activePursuitSignature = null;
            _pursuitDispatchSignature = null;
            _pursuitDispatchToken++;
            _pursuitEscalationsTriggered = 0;
            _nextPursuitEscalationAtUtc = DateTime.MinValue;
            _nextPursuitUpdateAtUtc = DateTime.MinValue;
            _pursuitSupportDecisionKnown = false;
            _pursuitSupportAccepted = false;
            _pursuitPromptDisplayed = false;
            _pursuitSupportPromptExpiresAtUtc = DateTime.MinValue;
            _pursuitSupportPromptReadyAtUtc = DateTime.MinValue;
            ClearPursuitSupportPrompt();
        }

        private static float NormalizeHeading(float heading)
        {
            heading %= 360.0f;
            if (heading < 0.0f)
            {
                heading += 360.0f;
            }

            return heading;
        }

        private static float NormalizeHeadingDelta(float delta)
        {
            delta = (delta + 180.0f) % 360.0f;
            if (delta < 0.0f)
            {
                delta += 360.0f;
            }

            return delta - 180.0f;
        }

        private static Vector3 HeadingToForward(float heading)
        {
            double headingRadians = heading * Math.PI / 180.0;
            return new Vector3((float)Math.Sin(headingRadians), (float)Math.Cos(headingRadians), 0.0f);
        }

        private static Vector3 Normalize2D(Vector3 value)
        {
            float length = Distance2D(value);
            if (length < 0.001f)
            {
                return Vector3.Zero;
            }

            return new Vector3(value.X / length, value.Y / length, 0.0f);
        }

        private static float Distance2D(Vector3 value)
        {
            return (float)Math.Sqrt((value.X * value.X) + (value.Y * value.Y));
        }

        private static bool IsVectorNearlyZero(Vector3 value)
        {
            return Math.Abs(value.X) < 0.01f && Math.Abs(value.Y) < 0.01f && Math.Abs(value.Z) < 0.01f;
        }

        private static float Dot2D(Vector3 a, Vector3 b)
        {
            return (a.X * b.X) + (a.Y * b.Y);
        }

        /// <summary>
        /// Returns true only when it has taken over the plan as a roll-in package; false tells the
        /// caller to run ExecutePlan instead.
        /// </summary>
        private bool BeginStagedRollInPrompt(uint token, IncidentSnapshot snapshot, DispatchPlan plan)
        {
            if (!IsStagingEnabled() || EntryPoint.Config == null || EntryPoint.Config.StagingReleaseMode != StagingReleaseMode.StagedRollIn)
            {
                return false;
            }

            if (plan == null || !plan.HasUnits || snapshot == null)
            {
                return false;
            }

            // Patrol, state patrol and SWAT form the law list; ambulance, fire and coroner form
            // the service list. A request whose kind is in neither list is not carried into the
            // roll-in.
            List<DispatchUnitRequest> lawRequests = plan.Requests.Where(IsLawEnforcementUnit).ToList();
            List<DispatchUnitRequest> serviceRequests = plan.Requests.Where(IsServiceUnit).ToList();

            if (lawRequests.Count == 0 && serviceRequests.Count == 0)
            {
                return false;
            }

            List<Vector3> lawPositions = BuildStagedRollInPositionList(snapshot, lawRequests, 1);
            // Slot numbers continue across the two lists. With 2 law and 3 service units, law uses
            // slots 1–2 and services use 3–5, so the points spread apart.
            List<Vector3> servicePositions = BuildStagedRollInPositionList(snapshot, serviceRequests, lawRequests.Count + 1);

            // The scene token is reused so that a callout end also stops this package's fibers.
            _pendingStagedRollIn = new PendingStagedRollIn
            {
                Token = token,
                Signature = _activeSignature ?? string.Empty,
                Snapshot = snapshot,
                Priority = plan.Priority,
                Explanation = plan.Explanation,
                LawRequests = lawRequests,
                ServiceRequests = serviceRequests,
                LawStagingPositions = lawPositions,
                ServiceStagingPositions = servicePositions,
                CurrentStage = lawRequests.Count > 0 ? StagedRollInStage.Law : StagedRollInStage.Services,
                CreatedUtc = DateTime.UtcNow
            };

            RefreshStagingPreviewForRollIn(_pendingStagedRollIn);
            PrLog.Info(BuildStagedRollInLogSummary(_pendingStagedRollIn));
            // Keys count after 100 ms, and the prompt is shown again after PromptRefreshSeconds
            // without an answer.
            _stagedRollInPromptReadyAtUtc = DateTime.UtcNow.AddMilliseconds(100.0);
            _stagedRollInPromptExpiresAtUtc = DateTime.UtcNow.AddSeconds(PromptRefreshSeconds);
            ShowStagedRollInPrompt();
            return true;
        }

        /// <summary>
        /// Returns one position per request at the same index. It tries the staging resolver first,
        /// then a staggered point around the dispatch position, and falls back to Vector3.Zero.
        /// </summary>
        private List<Vector3> BuildStagedRollInPositionList(
            IncidentSnapshot snapshot,
            IReadOnlyList<DispatchUnitRequest> requests,
            int startingSlot)
        {
            List<Vector3> positions = new List<Vector3>();
            if (requests == null)
            {
                return positions;
            }

            for (int index = 0; index < requests.Count; index++)
            {
                DispatchUnitRequest request = requests[index];
                int slot = Math.Max(1, startingSlot + index);
                Vector3 stagingPosition;
                if (!TryResolveStagingPosition(snapshot, request, slot, out stagingPosition))
                {
                    // Zero means no point was found. Blips and logging skip it, and
                    // ExecuteStagedRollInPlan tries to resolve that slot again at dispatch time.
                    stagingPosition = Vector3.Zero;
                    if (snapshot != null && snapshot.HasDispatchPosition)
                    {
                        try
                        {
                            stagingPosition = EntryPoint.GetStaggeredDispatchTarget(snapshot.DispatchPosition, slot, false);
                        }
                        catch
                        {
                            stagingPosition = snapshot.DispatchPosition;
                        }
                    }
                }

                positions.Add(stagingPosition);
                LogStagedRollInPosition(snapshot, request, slot, stagingPosition);
            }

            return positions;
        }

        /// <summary>
        /// Shows blips only for the stage being asked about, after removing the previous preview.
        /// </summary>
        private void RefreshStagingPreviewForRollIn(PendingStagedRollIn pending)
        {
            ClearPendingStagingPreview();

            if (!IsStagingEnabled() || !EntryPoint.Config.ShowStagingBlips || pending == null)
            {
                return;
            }

            if (pending.CurrentStage == StagedRollInStage.Law)
            {
                AddStagingPreviewBlips(pending.LawRequests, pending.LawStagingPositions);
            }
            else
            {
                AddStagingPreviewBlips(pending.ServiceRequests, pending.ServiceStagingPositions);
            }
        }

        /// <summary>
        /// Pairs requests and positions by index up to the shorter list, and skips null requests
        /// and Zero positions.
        /// </summary>
        private void AddStagingPreviewBlips(IReadOnlyList<DispatchUnitRequest> requests, IReadOnlyList<Vector3> positions)
        {
            if (requests == null || positions == null)
            {
                return;
            }

            int count = Math.Min(requests.Count, positions.Count);
            for (int index = 0; index < count; index++)
            {
                DispatchUnitRequest request = requests[index];
                Vector3 position = positions[index];
                if (request == null || position == Vector3.Zero)
                {
                    continue;
                }

                Blip blip = CreateStagingBlip(position, request.UnitKind, "Staged " + GetUnitKindLabel(request.UnitKind));
                if (blip != null)
                {
                    _pendingStagingPreviewBlips.Add(blip);
                }
            }
        }

        /// <summary>
        /// Logs a unit's staging point and, when a dispatch position is known, its rounded distance
        /// to the scene.
        /// </summary>
        private static void LogStagedRollInPosition(IncidentSnapshot snapshot, DispatchUnitRequest request, int slot, Vector3 stagingPosition)
        {
            if (request == null || stagingPosition == Vector3.Zero)
            {
                return;
            }

            string label = GetSnapshotDisplayLabel(snapshot);
            string distanceInfo = string.Empty;
            if (snapshot != null && snapshot.HasDispatchPosition)
            {
                distanceInfo = string.Format(" / {0:0}m from scene", stagingPosition.DistanceTo(snapshot.DispatchPosition));
            }

            PrLog.Info(string.Format(
                "Staged roll-in slot {0}: {1} will stage at {2}{3} for {4}.",
                slot,
                GetUnitKindLabel(request.UnitKind),
                FormatVector(stagingPosition),
                distanceInfo,
                label));
        }

        /// <summary>
        /// Builds the log line announcing a prepared roll-in package with its law and service unit
        /// counts.
        /// </summary>
        private static string BuildStagedRollInLogSummary(PendingStagedRollIn pending)
        {
            if (pending == null)
            {
                return "Staged roll-in package prepared.";
            }

            int law = pending.LawRequests != null ? pending.LawRequests.Count : 0;
            int services = pending.ServiceRequests != null ? pending.ServiceRequests.Count : 0;
            return string.Format(
                "Staged roll-in package prepared for {0}. Law={1}, Services={2}.",
                GetSnapshotDisplayLabel(pending.Snapshot),
                law,
                services);
        }

        private static string FormatVector(Vector3 position)
        {
            return string.Format("X={0:0.0}, Y={1:0.0}, Z={2:0.0}", position.X, position.Y, position.Z);
        }

        /// <summary>
        /// Polls the roll-in answer on every pass. Y sends the current stage, and N holds the whole
        /// package.
        /// </summary>
        private void ProcessStagedRollInPrompt()
        {
            if (_pendingStagedRollIn == null)
            {
                return;
            }

            // Once the callout is gone, the package is dropped without any notice.
            if (!_calloutTracker.HasAcceptedCallout)
            {
                _pendingStagedRollIn = null;
                ClearStagedRollInPrompt();
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (now < _stagedRollInPromptReadyAtUtc)
            {
                return;
            }

            bool yDown = Game.IsKeyDown(Keys.Y);
            bool nDown = Game.IsKeyDown(Keys.N);

            // Acts only on the pass where Y goes down. The N state is recorded too, so an N held
            // at the same moment does not then hold the next stage.
            if (yDown && !_stagedRollInWasYDown)
            {
                _stagedRollInWasYDown = true;
                _stagedRollInWasNDown = nDown;
                AcceptCurrentStagedRollInStage();
                return;
            }

            if (nDown && !_stagedRollInWasNDown)
            {
                _stagedRollInWasYDown = yDown;
                _stagedRollInWasNDown = true;
                HoldCurrentStagedRollInStage("Staged response held by player.");
                return;
            }

            // Both flags are updated on passes without an action, so releasing and pressing a key
            // again counts as a new press.
            _stagedRollInWasYDown = yDown;
            _stagedRollInWasNDown = nDown;

            if (now >= _stagedRollInPromptExpiresAtUtc)
            {
                _stagedRollInPromptExpiresAtUtc = now.AddSeconds(PromptRefreshSeconds);
                ShowStagedRollInPrompt();
            }
        }

        /// <summary>
        /// Sends the current stage's units on a fiber and moves the prompt to the next stage. A
        /// stage with no units just advances.
        /// </summary>
        private void AcceptCurrentStagedRollInStage()
        {
            if (_pendingStagedRollIn == null)
            {
                return;
            }

            ClearStagedRollInPrompt();
            ClearPendingStagingPreview();
            List<DispatchUnitRequest> requests = GetCurrentStagedRollInRequests(_pendingStagedRollIn);
            if (requests == null || requests.Count == 0)
            {
                AdvanceOrFinishStagedRollIn();
                return;
            }

            // The token, snapshot, plan and positions are captured before
            // AdvanceOrFinishStagedRollIn changes the stage, so the fiber sends this stage's units
            // with this stage's positions.
            uint token = _pendingStagedRollIn.Token;
            IncidentSnapshot snapshot = _pendingStagedRollIn.Snapshot;
            DispatchPlan plan = new DispatchPlan(
                _pendingStagedRollIn.Priority,
                requests,
                _pendingStagedRollIn.Explanation + " Staged roll-in accepted.");
            List<Vector3> stagingPositions = GetCurrentStagedRollInPositions(_pendingStagedRollIn);

            string stageName = _pendingStagedRollIn.CurrentStage == StagedRollInStage.Law
                ? "patrol/SWAT"
                : "service";
            EntryPoint.Notify("Staged " + stageName + " units rolling in from logged staging points.");

            // The fiber dispatches this stage while the prompt moves straight on to the next
            // stage.
            GameFiber.StartNew(() =>
            {
                ExecuteStagedRollInPlan(token, snapshot, plan, stagingPositions);
            }, "CalloutResponse.StagedRollIn");

            AdvanceOrFinishStagedRollIn();
        }

        /// <summary>
        /// Holding discards the whole package, including a services stage not yet asked about; none
        /// of its units are ever requested.
        /// </summary>
        private void HoldCurrentStagedRollInStage(string message)
        {
            ClearStagedRollInPrompt();
            ClearPendingStagingPreview();
            EntryPoint.DebugNotify(message);
            _pendingStagedRollIn = null;
        }

        /// <summary>
        /// Moves from law to services when services exist; otherwise it clears the package, the
        /// prompt and the preview.
        /// </summary>
        private void AdvanceOrFinishStagedRollIn()
        {
            if (_pendingStagedRollIn == null)
            {
                ClearPendingStagingPreview();
                return;
            }

            if (_pendingStagedRollIn.CurrentStage == StagedRollInStage.Law &&
                _pendingStagedRollIn.ServiceRequests != null &&
                _pendingStagedRollIn.ServiceRequests.Count > 0)
            {
                _pendingStagedRollIn.CurrentStage = StagedRollInStage.Services;
                // The 250 ms delay keeps the key press that answered the law stage away from the
                // services prompt.
                _stagedRollInPromptReadyAtUtc = DateTime.UtcNow.AddMilliseconds(250.0);
                _stagedRollInPromptExpiresAtUtc = DateTime.UtcNow.AddSeconds(PromptRefreshSeconds);
                RefreshStagingPreviewForRollIn(_pendingStagedRollIn);
                ShowStagedRollInPrompt();
                return;
            }

            _pendingStagedRollIn = null;
            ClearStagedRollInPrompt();
            ClearPendingStagingPreview();
        }

        /// <summary>
        /// Shows the stage name, target label and unit counts, replacing any earlier copy. A
        /// display failure leaves no active notification to clear.
        /// </summary>
        private void ShowStagedRollInPrompt()
        {
            ClearStagedRollInPrompt();

            if (_pendingStagedRollIn == null)
            {
                return;
            }

            string stageName = _pendingStagedRollIn.CurrentStage == StagedRollInStage.Law
                ? "Patrol/SWAT"
                : "EMS/Fire/Coroner";
            string unitSummary = BuildUnitSummary(GetCurrentStagedRollInRequests(_pendingStagedRollIn));
            string label = GetSnapshotDisplayLabel(_pendingStagedRollIn.Snapshot);

            try
            {
                _stagedRollInPromptNotificationId = Game.DisplayNotification(
                    "~b~Callout Response~s~\n" +
                    stageName + " staged for ~y~" + label + "~s~.\n" +
                    unitSummary + "\n" +
                    "Press ~g~Y~s~ to roll in or ~r~N~s~ to hold.");
                _stagedRollInPromptNotificationActive = true;
            }
            catch
            {
                _stagedRollInPromptNotificationId = 0;
                _stagedRollInPromptNotificationActive = false;
            }
        }

        private void ClearStagedRollInPrompt()
        {
            if (_stagedRollInPromptNotificationActive)
            {
                try
                {
                    Game.RemoveNotification(_stagedRollInPromptNotificationId);
                }
                catch
                {
                }
            }

            _stagedRollInPromptNotificationId = 0;
            _stagedRollInPromptNotificationActive = false;
        }

        /// <summary>
        /// Returns the stage's own list rather than a copy, or an empty list when the package or
        /// list is null.
        /// </summary>
        private static List<DispatchUnitRequest> GetCurrentStagedRollInRequests(PendingStagedRollIn pending)
        {
            if (pending == null)
            {
                return new List<DispatchUnitRequest>();
            }

            return pending.CurrentStage == StagedRollInStage.Law
                ? pending.LawRequests ?? new List<DispatchUnitRequest>()
                : pending.ServiceRequests ?? new List<DispatchUnitRequest>();
        }

        /// <summary>
        /// Returns the current stage's position list, or an empty list when the package or list is
        /// null.
        /// </summary>
        private static List<Vector3> GetCurrentStagedRollInPositions(PendingStagedRollIn pending)
        {
            if (pending == null)
            {
                return new List<Vector3>();
            }

            return pending.CurrentStage == StagedRollInStage.Law
                ? pending.LawStagingPositions ?? new List<Vector3>()
                : pending.ServiceStagingPositions ?? new List<Vector3>();
        }

        /// <summary>
        /// Treats patrol, state patrol and SWAT as the law stage of a roll-in.
        /// </summary>
        private static bool IsLawEnforcementUnit(DispatchUnitRequest request)
        {
            return request != null &&
                   (request.UnitKind == ResponseUnitKind.Patrol ||
                    request.UnitKind == ResponseUnitKind.StatePatrol ||
                    request.UnitKind == ResponseUnitKind.Swat);
        }

        /// <summary>
        /// Treats ambulance, fire and coroner as the services stage. SWAT belongs to the law stage
        /// here, although the profile builders add it alongside the service units.
        /// </summary>
        private static bool IsServiceUnit(DispatchUnitRequest request)
        {
            return request != null &&
                   (request.UnitKind == ResponseUnitKind.Ambulance ||
                    request.UnitKind == ResponseUnitKind.Firetruck ||
                    request.UnitKind == ResponseUnitKind.Coroner);
        }

        /// <summary>
        /// Counts requests per kind and skips nulls. For example, two patrol and one EMS request
        /// give "2 patrol" and "1 EMS" joined by a comma.
        /// </summary>
        private static string BuildUnitSummary(IReadOnlyList<DispatchUnitRequest> requests)
        {
            if (requests == null || requests.Count == 0)
            {
                return "No units pending.";
            }

            Dictionary<ResponseUnitKind, int> counts = new Dictionary<ResponseUnitKind, int>();
            foreach (DispatchUnitRequest request in requests)
            {
                if (request == null)
                {
                    continue;
                }

                int current;
                counts.TryGetValue(request.UnitKind, out current);
                counts[request.UnitKind] = current + 1;
            }

            return string.Join(", ", counts.Select(pair => pair.Value + " " + GetUnitKindLabel(pair.Key)).ToArray());
        }

        /// <summary>
        /// Like ExecutePlan but never holds units: every unit is requested at once and, on success,
        /// its new vehicle is moved to the unit's staging point.
        /// </summary>
        private void ExecuteStagedRollInPlan(
            uint token,
            IncidentSnapshot snapshot,
            DispatchPlan plan,
            IReadOnlyList<Vector3> stagingPositions)
        {
            try
            {
                Dictionary<ResponseUnitKind, int> releasedCounts = new Dictionary<ResponseUnitKind, int>();
                int failedCount = 0;

                for (int index = 0; index < plan.Requests.Count; index++)
                {
                    if (token != _dispatchToken || !_calloutTracker.HasAcceptedCallout)
                    {
                        return;
                    }

                    IBackupProvider provider = EntryPoint.ResolveProviderForAutoRequest();
                    if (provider == null)
                    {
                        EntryPoint.DebugNotify("No provider is available for staged roll-in dispatch.");
                        return;
                    }

                    if (_responderTracker.ActiveRequestedCount >= EntryPoint.Config.MaxActiveResponders)
                    {
                        EntryPoint.DebugNotify("Max Active Responders reached. Staged roll-in stopped.");
                        break;
                    }

                    Vector3 targetPosition;
                    if (!EntryPoint.TryResolveDispatchTarget(provider, out targetPosition))
                    {
                        EntryPoint.DebugNotify("Staged roll-in stopped: a usable dispatch target is unavailable.");
                        return;
                    }

                    DispatchUnitRequest request = plan.Requests[index];
                    // Exact-location providers get a staggered point around the resolved target,
                    // numbered by the unit's index within this stage.
                    Vector3 actualRequestPosition = provider.Capabilities.SupportsExactLocation
                        ? EntryPoint.GetStaggeredDispatchTarget(targetPosition, index + 1, false)
                        : targetPosition;

                    // Uses the position stored at the same index. A Zero entry is resolved again
                    // with slot index+1, and a unit still at Zero is not moved.
                    Vector3 stagingPosition = Vector3.Zero;
                    if (stagingPositions != null && index < stagingPositions.Count)
                    {
                        stagingPosition = stagingPositions[index];
                    }
                    if (stagingPosition == Vector3.Zero)
                    {
                        TryResolveStagingPosition(snapshot, request, index + 1, out stagingPosition);
                    }

                    if (stagingPosition != Vector3.Zero)
                    {
                        PrLog.Info(string.Format(
                            "Staged roll-in dispatch: {0} spawning from {1}, responding to {2}.",
                            GetUnitKindLabel(request.UnitKind),
                            FormatVector(stagingPosition),
                            FormatVector(targetPosition)));
                    }

                    // Taken just before the request, so the responder's vehicle is the one missing
                    // from this set.
                    HashSet<PoolHandle> preDispatchVehicles = SnapshotVehicleHandles();

                    string message;
                    bool success = provider.RequestUnit(
                        actualRequestPosition,
                        request.UnitKind,
                        request.ResponseCode,
                        out message);

                    PrLog.Info(message);

                    if (success)
                    {
                        _responderTracker.RegisterRequest(request.UnitKind, provider.DisplayName);
                        if (stagingPosition != Vector3.Zero)
                        {
                            TryMoveNewResponderToStaging(
                                request.UnitKind,
                                stagingPosition,
                                targetPosition,
                                preDispatchVehicles);
                        }

                        int count;
                        releasedCounts.TryGetValue(request.UnitKind, out count);
                        releasedCounts[request.UnitKind] = count + 1;
                    }
                    else
                    {
                        failedCount++;
                    }

                    if (index < plan.Requests.Count - 1)
                    {
                        GameFiber.Sleep(EntryPoint.GetRecommendedInterUnitDelayMs(
                            request.ResponseCode,
                            false));
                    }
                }

                int releasedTotal = releasedCounts.Values.Sum();
                if (releasedTotal > 0)
                {
                    EntryPoint.AnnounceDispatchBatch(
                        releasedCounts,
                        GetHighestResponseCode(plan),
                        false);
                }
                else if (failedCount > 0)
                {
                    EntryPoint.DebugNotify(string.Format(
                        "Staged roll-in failed to dispatch any units. Failed: {0}.",
                        failedCount));
                }
            }
            catch (Exception ex)
            {
                PrLog.Error("Staged roll-in dispatch failed: " + ex);
            }
        }

        /// <summary>
        /// Sends the queued plan one unit at a time. Depending on the staging rules, a unit is
        /// either held as a staged request or requested at once and, on success, moved to its
        /// staging point. The token and callout are checked before every unit.
        /// </summary>
        private void ExecutePlan(uint token, IncidentSnapshot snapshot, DispatchPlan plan, bool forceImmediateRelease)
        {
            try
            {
                Dictionary<ResponseUnitKind, int> announcedCounts = new Dictionary<ResponseUnitKind, int>();
                Dictionary<ResponseUnitKind, int> stagedCounts = new Dictionary<ResponseUnitKind, int>();
                int failedCount = 0;

                for (int index = 0; index < plan.Requests.Count; index++)
                {
                    if (token != _dispatchToken || !_calloutTracker.HasAcceptedCallout)
                    {
                        return;
                    }

                    IBackupProvider provider = EntryPoint.ResolveProviderForAutoRequest();
                    if (provider == null)
                    {
                        EntryPoint.DebugNotify("No provider is available for auto dispatch.");
                        return;
                    }

                    if (_responderTracker.ActiveRequestedCount >= EntryPoint.Config.MaxActiveResponders)
                    {
                        EntryPoint.DebugNotify("Max Active Responders reached. Auto dispatch stopped.");
                        break;
                    }

                    Vector3 scenePosition;
                    if (!EntryPoint.TryResolveDispatchTarget(provider, out scenePosition))
                    {
                        EntryPoint.DebugNotify("Auto dispatch stopped: a usable dispatch target is unavailable.");
                        return;
                    }

                    DispatchUnitRequest request = plan.Requests[index];
                    // Exact-location providers get a staggered point around the scene with slot
                    // index+1; the unstaggered scene position is kept for staging and release
                    // checks.
                    Vector3 actualRequestPosition = provider.Capabilities.SupportsExactLocation
                        ? EntryPoint.GetStaggeredDispatchTarget(scenePosition, index + 1, false)
                        : scenePosition;

                    Vector3 stagingPosition;
                    // When no staging point resolves, the request position itself is offered as
                    // the staging point to TryStageAutoRequest.
                    bool gotStaging = TryResolveStagingPosition(snapshot, request, index + 1, out stagingPosition);

                    // A held unit is not requested now. It is counted separately and still
                    // followed by the inter-unit delay before the next unit.
                    if (!forceImmediateRelease &&
                        TryStageAutoRequest(snapshot, request, scenePosition, actualRequestPosition, gotStaging ? stagingPosition : actualRequestPosition, _activeSignature))
                    {
                        int count;
                        stagedCounts.TryGetValue(request.UnitKind, out count);
                        stagedCounts[request.UnitKind] = count + 1;

                        if (index < plan.Requests.Count - 1)
                        {
                            GameFiber.Sleep(EntryPoint.GetRecommendedInterUnitDelayMs(
                                request.ResponseCode,
                                false));
                        }

                        continue;
                    }

                    HashSet<PoolHandle> preDispatchVehicles = SnapshotVehicleHandles();

                    string message;
                    bool success = provider.RequestUnit(
                        actualRequestPosition,
                        request.UnitKind,
                        request.ResponseCode,
                        out message);

                    PrLog.Info(message);

                    if (success)
                    {
                        _responderTracker.RegisterRequest(request.UnitKind, provider.DisplayName);

                        // A vehicle is moved only when a staging point was found and
                        // UseStagedSpawnPositions is on.
                        if (!forceImmediateRelease && gotStaging && EntryPoint.Config.UseStagedSpawnPositions)
                        {
                            TryMoveNewResponderToStaging(
                                request.UnitKind,
                                stagingPosition,
                                scenePosition,
                                preDispatchVehicles);
                        }

                        int count;
                        announcedCounts.TryGetValue(request.UnitKind, out count);
                        announcedCounts[request.UnitKind] = count + 1;
                    }
                    else
                    {
                        failedCount++;
                    }

                    if (index < plan.Requests.Count - 1)
                    {
                        GameFiber.Sleep(EntryPoint.GetRecommendedInterUnitDelayMs(
                            request.ResponseCode,
                            false));
                    }
                }

                int announcedTotal = announcedCounts.Values.Sum();
                if (announcedTotal > 0)
                {
                    ManualRequestCode highest = GetHighestResponseCode(plan);

                    // No-priority plans are only logged, not announced.
                    if (plan.Priority == PriorityTier.NoPriority)
                    {
                        PrLog.Info("No priority auto backup dispatched silently to reduce notification noise.");
                    }
                    else
                    {
                        EntryPoint.AnnounceDispatchBatch(
                            announcedCounts,
                            highest,
                            false);
                    }

                    // Held units are reported only in the debug channel, after the announcement of
                    // the units sent now.
                    if (stagedCounts.Count > 0)
                    {
                        EntryPoint.DebugNotify(
                            "Service units staged for Safety Release: " +
                            BuildCountSummary(stagedCounts) + ".");
                    }
                }
                else if (stagedCounts.Count > 0)
                {
                    EntryPoint.DebugNotify(
                        "Auto backup units staged for Safety Release: " +
                        BuildCountSummary(stagedCounts) + ".");
                }
                else if (failedCount > 0)
                {
                    EntryPoint.DebugNotify(string.Format(
                        "Auto backup failed to dispatch any units. Failed: {0}.",
                        failedCount));
                }
            }
            catch (Exception ex)
            {
                PrLog.Error("Auto dispatch failed: " + ex);
            }
        }

        /// <summary>
        /// Joins per-kind counts, for example "1 EMS, 1 fire", or returns "none" for an empty
        /// dictionary.
        /// </summary>
        private static string BuildCountSummary(Dictionary<ResponseUnitKind, int> counts)
        {
            if (counts == null || counts.Count == 0)
            {
                return "none";
            }

            return string.Join(", ", counts.Select(pair =>
                pair.Value + " " + GetUnitKindLabel(pair.Key)).ToArray());
        }

        /// <summary>
        /// Draws a preview blip per request for a queued plan. Each point comes from a fresh
        /// resolve, and the distance ring picks a random heading, so ExecutePlan's later resolution
        /// can choose a different spot.
        /// </summary>
        private void RefreshPendingStagingPreview(IncidentSnapshot snapshot, DispatchPlan plan)
        {
            ClearPendingStagingPreview();

            if (!IsStagingEnabled() || !EntryPoint.Config.ShowStagingBlips)
            {
                return;
            }

            if (plan == null || !plan.HasUnits || snapshot == null || !snapshot.HasDispatchPosition)
            {
                return;
            }

            // Slots start at 1 in plan order, matching ExecutePlan's index+1 numbering.
            int releaseSlot = 0;
            foreach (DispatchUnitRequest request in plan.Requests)
            {
                releaseSlot++;
                Vector3 stagingPosition;
                if (!TryResolveStagingPosition(snapshot, request, releaseSlot, out stagingPosition))
                {
                    stagingPosition = EntryPoint.GetStaggeredDispatchTarget(snapshot.DispatchPosition, releaseSlot, false);
                }

                Blip blip = CreateStagingBlip(stagingPosition, request.UnitKind, "Staged " + GetUnitKindLabel(request.UnitKind));
                if (blip != null)
                {
                    _pendingStagingPreviewBlips.Add(blip);
                }
            }
        }

        /// <summary>
        /// Deletes from the end and then empties the list; deletion errors are swallowed by
        /// TryDeleteBlip.
        /// </summary>
        private void ClearPendingStagingPreview()
        {
            for (int index = _pendingStagingPreviewBlips.Count - 1; index >= 0; index--)
            {
                TryDeleteBlip(_pendingStagingPreviewBlips[index]);
            }

            _pendingStagingPreviewBlips.Clear();
        }

        /// <summary>
        /// Holds a request instead of dispatching it when staging is enabled, the release rules
        /// want it held and a non-Zero staging point exists. Returns false to let the caller
        /// request the unit now.
        /// </summary>
        private bool TryStageAutoRequest(IncidentSnapshot snapshot, DispatchUnitRequest request, Vector3 scenePosition, Vector3 dispatchPosition, Vector3 stagingPosition, string signature)
        {
            if (!IsStagingEnabled() || snapshot == null || request == null)
            {
                return false;
            }

            StagedReleasePolicy policy;
            if (!ShouldHoldRequestAtStaging(snapshot, request, out policy))
            {
                return false;
            }

            if (stagingPosition == Vector3.Zero)
            {
                return false;
            }

            StagedDispatchRequest staged = new StagedDispatchRequest
            {
                Id = _nextStagedDispatchId++,
                Signature = signature ?? string.Empty,
                Request = request,
                ScenePosition = scenePosition,
                DispatchPosition = dispatchPosition,
                StagingPosition = stagingPosition,
                CreatedUtc = DateTime.UtcNow,
                EarliestReleaseUtc = DateTime.UtcNow.AddSeconds(GetStagingMinimumHoldSeconds()),
                ReleasePolicy = policy,
                Label = GetUnitKindLabel(request.UnitKind)
            };

            if (EntryPoint.Config.ShowStagingBlips)
            {
                staged.Blip = CreateStagingBlip(stagingPosition, request.UnitKind, "Staged " + staged.Label);
            }

            _stagedDispatches.Add(staged);
            PrLog.Info("Staged " + staged.Label + " for " + GetSnapshotDisplayLabel(snapshot) + " using " + staged.ReleasePolicy + " release policy.");
            return true;
        }

        /// <summary>
        /// Decides whether a unit waits at staging and under which release policy.
        /// </summary>
        private bool ShouldHoldRequestAtStaging(IncidentSnapshot snapshot, DispatchUnitRequest request, out StagedReleasePolicy policy)
        {
            policy = StagedReleasePolicy.None;

            if (EntryPoint.Config == null || request == null)
            {
                return false;
            }

            // In SafetyRelease mode, only the service kinds accepted by IsSafetyReleaseServiceUnit
            // are held.
            if (EntryPoint.Config.StagingReleaseMode == StagingReleaseMode.SafetyRelease)
            {
                if (IsSafetyReleaseServiceUnit(request, snapshot))
                {
                    policy = StagedReleasePolicy.SceneSafe;
                    return true;
                }

                return false;
            }

            // In other modes, only an ambulance on a call that looks dangerous is held, and only
            // when StageEmsForArmedCalls is on.
            if (request.UnitKind == ResponseUnitKind.Ambulance &&
                EntryPoint.Config.StageEmsForArmedCalls &&
                IsDangerousForEms(snapshot))
            {
                policy = StagedReleasePolicy.SceneSafe;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Releases held units whose conditions are met.
        /// </summary>
        private void ProcessStagedDispatches(IncidentSnapshot snapshot)
        {
            if (_stagedDispatches.Count == 0)
            {
                return;
            }

            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int index = _stagedDispatches.Count - 1; index >= 0; index--)
            {
                StagedDispatchRequest staged = _stagedDispatches[index];
                if (staged == null || staged.Released)
                {
                    _stagedDispatches.RemoveAt(index);
                    continue;
                }

                if (!ShouldReleaseStagedDispatch(staged, snapshot))
                {
                    continue;
                }

                // A failed release keeps the unit held and tries again on the next pass.
                if (ReleaseStagedDispatch(staged))
                {
                    staged.Released = true;
                    TryDeleteBlip(staged.Blip);
                    _stagedDispatches.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// A held unit is released once its minimum hold has passed; SceneSafe units also need no
        /// active pursuit and the player within the release distance of the scene. Example: with a
        /// 20 s hold and a 125 m distance, a unit held 25 s is released when the player is within
        /// 125 m.
        /// </summary>
        private bool ShouldReleaseStagedDispatch(StagedDispatchRequest staged, IncidentSnapshot snapshot)
        {
            if (staged == null)
            {
                return false;
            }

            if (DateTime.UtcNow < staged.EarliestReleaseUtc)
            {
                return false;
            }

            if (staged.ReleasePolicy == StagedReleasePolicy.SceneSafe)
            {
                if (EntryPoint.IsPursuitActive())
                {
                    return false;
                }

                return IsPlayerNear(staged.ScenePosition, GetSafetyReleaseDistance());
            }

            return true;
        }

        /// <summary>
        /// Requests the held unit at its stored dispatch position, as long as a provider exists and
        /// the responder cap has room.
        /// </summary>
        private bool ReleaseStagedDispatch(StagedDispatchRequest staged)
        {
            IBackupProvider provider = EntryPoint.ResolveProviderForAutoRequest();
            if (provider == null)
            {
                EntryPoint.DebugNotify("Staged " + staged.Label + " could not release: no provider is available.");
                return false;
            }

            if (_responderTracker.ActiveRequestedCount >= EntryPoint.Config.MaxActiveResponders)
            {
                EntryPoint.DebugNotify("Max Active Responders reached. Staged " + staged.Label + " remains held.");
                return false;
            }

            HashSet<PoolHandle> preDispatchVehicles = SnapshotVehicleHandles();
            string message;
            // DispatchPosition was saved when the unit was held and is not recomputed now.
            bool success = provider.RequestUnit(
                staged.DispatchPosition,
                staged.Request.UnitKind,
                staged.Request.ResponseCode,
                out message);

            PrLog.Info(message);

            if (success)
            {
                _responderTracker.RegisterRequest(staged.Request.UnitKind, provider.DisplayName);
                if (EntryPoint.Config.UseStagedSpawnPositions)
                {
                    TryMoveNewResponderToStaging(
                        staged.Request.UnitKind,
                        staged.StagingPosition,
                        staged.ScenePosition,
                        preDispatchVehicles);
                }

                EntryPoint.Notify("Staged " + staged.Label + " released to the scene.");
                return true;
            }

            EntryPoint.DebugNotify("Staged " + staged.Label + " release failed: " + message);
            return false;
        }

        /// <summary>
        /// Deletes every held unit's blip and empties the list, then also drops any roll-in
        /// package, its prompt and the preview.
        /// </summary>
        private void ClearStagedDispatches()
        {
            for (int index = _stagedDispatches.Count - 1; index >= 0; index--)
            {
                TryDeleteBlip(_stagedDispatches[index] != null ? _stagedDispatches[index].Blip : null);
            }

            _stagedDispatches.Clear();
            _pendingStagedRollIn = null;
            ClearStagedRollInPrompt();
            ClearPendingStagingPreview();
        }

        /// <summary>
        /// Staging is off when the config is missing.
        /// </summary>
        private static bool IsStagingEnabled()
        {
            return EntryPoint.Config != null && EntryPoint.Config.StagedResponseEnabled;
        }

        /// <summary>
        /// Negative config values become 0; the default is 20 s without a config.
        /// </summary>
        private static int GetStagingMinimumHoldSeconds()
        {
            return EntryPoint.Config != null
                ? Math.Max(0, EntryPoint.Config.StagingMinimumHoldSeconds)
                : 20;
        }

        /// <summary>
        /// Floors the release distance at 25 m, so a configured 10 becomes 25; the default is 125 m
        /// without a config.
        /// </summary>
        private static int GetSafetyReleaseDistance()
        {
            return EntryPoint.Config != null
                ? Math.Max(25, EntryPoint.Config.StagingSafetyReleaseDistance)
                : 125;
        }

        /// <summary>
        /// A coroner is always held; a firetruck only when StageFireForFireCalls is on; an
        /// ambulance when StageEmsForArmedCalls is on or the call looks dangerous. Law units never
        /// are.
        /// </summary>
        private static bool IsSafetyReleaseServiceUnit(DispatchUnitRequest request, IncidentSnapshot snapshot)
        {
            if (request == null)
            {
                return false;
            }

            if (request.UnitKind == ResponseUnitKind.Coroner)
            {
                return true;
            }

            if (request.UnitKind == ResponseUnitKind.Firetruck)
            {
                return EntryPoint.Config != null && EntryPoint.Config.StageFireForFireCalls;
            }

            if (request.UnitKind == ResponseUnitKind.Ambulance)
            {
                return EntryPoint.Config != null &&
                       (EntryPoint.Config.StageEmsForArmedCalls || IsDangerousForEms(snapshot));
            }

            return false;
        }

        /// <summary>
        /// False when there is no player character; the distance check includes the boundary.
        /// </summary>
        private static bool IsPlayerNear(Vector3 position, float distance)
        {
            return Game.LocalPlayer != null &&
                   Game.LocalPlayer.Character &&
                   Game.LocalPlayer.Character.Position.DistanceTo(position) <= distance;
        }

        /// <summary>
        /// Finds a staging point for one unit. In facility mode it uses the nearest hospital or
        /// fire station for ambulances and the nearest station for firetrucks on fire calls;
        /// otherwise, or when that fails, it uses a street point on a ring around the scene.
        /// </summary>
        private bool TryResolveStagingPosition(IncidentSnapshot snapshot, DispatchUnitRequest request, int slot, out Vector3 stagingPosition)
        {
            stagingPosition = Vector3.Zero;

            if (snapshot == null || request == null || !snapshot.HasDispatchPosition)
            {
                return false;
            }

            if (EntryPoint.Config.StageEmsFireAtNearestFacility)
            {
                if (request.UnitKind == ResponseUnitKind.Ambulance)
                {
                    Vector3 facility;
                    if (TryResolveNearestEmsFacility(snapshot.DispatchPosition, out facility))
                    {
                        stagingPosition = facility;
                        return true;
                    }
                }

                if (request.UnitKind == ResponseUnitKind.Firetruck && EntryPoint.Config.StageFireForFireCalls)
                {
                    Vector3 fireStation;
                    float fireDistance;
                    if (TryFindNearest(FireStationStagingPoints, snapshot.DispatchPosition, out fireStation, out fireDistance))
                    {
                        stagingPosition = fireStation;
                        return true;
                    }
                }
            }

            // Slot is raised to at least 1 before the ring pick.
            return TryPickDistanceStagingPosition(snapshot.DispatchPosition, Math.Max(1, slot), out stagingPosition);
        }

        /// <summary>
        /// Returns the nearer of the closest hospital and the closest fire station. A tie goes to
        /// the hospital.
        /// </summary>
        private static bool TryResolveNearestEmsFacility(Vector3 scenePosition, out Vector3 facilityPosition)
        {
            facilityPosition = Vector3.Zero;

            Vector3 hospital;
            float hospitalDistance;
            bool foundHospital = TryFindNearest(HospitalStagingPoints, scenePosition, out hospital, out hospitalDistance);

            Vector3 fireStation;
            float fireDistance;
            bool foundFire = TryFindNearest(FireStationStagingPoints, scenePosition, out fireStation, out fireDistance);

            if (foundHospital && (!foundFire || hospitalDistance <= fireDistance))
            {
                facilityPosition = hospital;
                return true;
            }

            if (foundFire)
            {
                facilityPosition = fireStation;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks a street point near a random distance between RespondRadiusMin and
        /// RespondRadiusMax from the scene, trying 12 headings 30° apart.
        /// </summary>
        private bool TryPickDistanceStagingPosition(Vector3 scenePosition, int slot, out Vector3 stagingPosition)
        {
            stagingPosition = Vector3.Zero;

            // Defaults to 250 and 450 when the config is missing; reversed bounds are swapped.
            int minimumRadius = EntryPoint.Config != null ? EntryPoint.Config.RespondRadiusMin : 250;
            int maximumRadius = EntryPoint.Config != null ? EntryPoint.Config.RespondRadiusMax : 450;
            if (minimumRadius > maximumRadius)
            {
                int swap = minimumRadius;
                minimumRadius = maximumRadius;
                maximumRadius = swap;
            }

            // Inclusive pick. For example, 250–450 might give 300.
            float chosenDistance = minimumRadius == maximumRadius
                ? minimumRadius
                : _random.Next(minimumRadius, maximumRadius + 1);
            // With a chosen 300 the accepted ring is 210 to 435: the minimum is 70% of the
            // distance but at least 35, and the maximum is 145% of it but at least 25 above the
            // minimum.
            float ringMinimum = Math.Max(35.0f, chosenDistance * 0.70f);
            float ringMaximum = Math.Max(ringMinimum + 25.0f, chosenDistance * 1.45f);

            // A random start plus 42.5° per slot spreads units with different slots around the
            // scene.
            float baseHeading = (float)(_random.NextDouble() * 360.0) + (slot * 42.5f);
            Vector3 bestStreetPosition = Vector3.Zero;
            float bestDistanceError = float.MaxValue;

            for (int step = 0; step < 12; step++)
            {
                float heading = baseHeading + (step * 30.0f);
                double headingRadians = heading * Math.PI / 180.0;
                // The candidate is offset by cosine on X and sine on Y of the heading at the
                // chosen distance, keeping the scene's height.
                Vector3 candidate = new Vector3(
                    scenePosition.X + (chosenDistance * (float)Math.Cos(headingRadians)),
                    scenePosition.Y + (chosenDistance * (float)Math.Sin(headingRadians)),
                    scenePosition.Z);

                Vector3 streetPosition;
                try
                {
                    streetPosition = World.GetNextPositionOnStreet(candidate);
                }
                catch
                {
                    continue;
                }

                float distance = streetPosition.DistanceTo(scenePosition);
                if (distance < ringMinimum || distance > ringMaximum)
                {
                    continue;
                }

                // Among candidates whose street point lands inside the ring, it keeps the one
                // whose distance is closest to the chosen distance.
                float error = Math.Abs(distance - chosenDistance);
                if (error < bestDistanceError)
                {
                    bestDistanceError = error;
                    bestStreetPosition = streetPosition;
                }
            }

            if (bestStreetPosition != Vector3.Zero)
            {
                stagingPosition = bestStreetPosition;
                return true;
            }

            // With no candidate inside the ring, it takes the street point at the start heading
            // without the ring check; a Zero result counts as failure.
            try
            {
                double fallbackHeadingRadians = baseHeading * Math.PI / 180.0;
                Vector3 fallback = new Vector3(
                    scenePosition.X + (chosenDistance * (float)Math.Cos(fallbackHeadingRadians)),
                    scenePosition.Y + (chosenDistance * (float)Math.Sin(fallbackHeadingRadians)),
                    scenePosition.Z);
                stagingPosition = World.GetNextPositionOnStreet(fallback);
                return stagingPosition != Vector3.Zero;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Linear search for the point closest to origin. Returns false for an empty list, or when
        /// the winner is Vector3.Zero.
        /// </summary>
        private static bool TryFindNearest(IReadOnlyList<Vector3> points, Vector3 origin, out Vector3 result, out float distance)
        {
            result = Vector3.Zero;
            distance = float.MaxValue;

            if (points == null || points.Count == 0)
            {
                return false;
            }

            foreach (Vector3 point in points)
            {
                float candidateDistance = origin.DistanceTo(point);
                if (candidateDistance < distance)
                {
                    distance = candidateDistance;
                    result = point;
                }
            }

            return result != Vector3.Zero;
        }

        /// <summary>
        /// Lowercases the matched category, phrase and source text joined by spaces and looks for
        /// weapon, shooting, hostage, bomb and officer-emergency words as substrings. For example,
        /// "Armed Robbery" matches "armed".
        /// </summary>
        private static bool IsDangerousForEms(IncidentSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }

            string text = ((snapshot.MatchedCategory ?? string.Empty) + " " +
                           (snapshot.MatchedPhrase ?? string.Empty) + " " +
                           (snapshot.SourceText ?? string.Empty)).ToLowerInvariant();

            return text.Contains("armed") ||
                   text.Contains("weapon") ||
                   text.Contains("shooter") ||
                   text.Contains("shooting") ||
                   text.Contains("shots") ||
                   text.Contains("hostage") ||
                   text.Contains("bomb") ||
                   text.Contains("terrorist") ||
                   text.Contains("officer down") ||
                   text.Contains("officer involved") ||
                   text.Contains("criticalincident") ||
                   text.Contains("officeremergency") ||
                   text.Contains("tactical");
        }

        /// <summary>
        /// Creates a radius blip coloured by unit kind. The radius is floored at 10 and defaults to
        /// 35 without a config. Name and alpha failures are ignored, and any other failure returns
        /// null.
        /// </summary>
        private static Blip CreateStagingBlip(Vector3 position, ResponseUnitKind unitKind, string name)
        {
            try
            {
                float radius = EntryPoint.Config != null
                    ? Math.Max(10, EntryPoint.Config.StagingBlipRadius)
                    : 35.0f;

                Blip blip = new Blip(position, radius);
                blip.Color = GetStagingBlipColor(unitKind);

                try
                {
                    blip.Name = name;
                }
                catch
                {
                }

                try
                {
                    blip.Alpha = 0.75f;
                }
                catch
                {
                }

                return blip;
            }
            catch (Exception ex)
            {
                PrLog.Error("Failed creating staging blip: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Every colour has alpha 190. Patrol and state patrol share a colour, and unknown kinds
        /// get the default.
        /// </summary>
        private static Color GetStagingBlipColor(ResponseUnitKind unitKind)
        {
            switch (unitKind)
            {
                case ResponseUnitKind.Patrol:
                    return Color.FromArgb(190, 72, 118, 255);
                case ResponseUnitKind.StatePatrol:
                    return Color.FromArgb(190, 72, 118, 255);
                case ResponseUnitKind.Swat:
                    return Color.FromArgb(190, 140, 200, 255);
                case ResponseUnitKind.Ambulance:
                    return Color.FromArgb(190, 255, 220, 40);
                case ResponseUnitKind.Firetruck:
                    return Color.FromArgb(190, 255, 40, 40);
                case ResponseUnitKind.Coroner:
                    return Color.FromArgb(190, 180, 180, 180);
                default:
                    return Color.FromArgb(190, 255, 255, 255);
            }
        }

        /// <summary>
        /// Starts a fiber that, for up to 8 s, looks every 150 ms for a vehicle not in the
        /// pre-dispatch set whose model fits the unit kind and that is within 2500 m of the scene
        /// or the staging point. It moves the first such vehicle and stops.
        /// </summary>
        private void TryMoveNewResponderToStaging(
            ResponseUnitKind unitKind,
            Vector3 stagingPosition,
            Vector3 scenePosition,
            HashSet<PoolHandle> preDispatchVehicles)
        {
            if (stagingPosition == Vector3.Zero || scenePosition == Vector3.Zero)
            {
                return;
            }

            GameFiber.StartNew(() =>
            {
                try
                {
                    DateTime timeoutAt = DateTime.UtcNow.AddSeconds(8.0);

                    while (DateTime.UtcNow < timeoutAt)
                    {
                        GameFiber.Sleep(150);

                        foreach (Vehicle vehicle in World.GetAllVehicles())
                        {
                            if (!vehicle)
                            {
                                continue;
                            }

                            // Vehicles that existed before the request are skipped, so only a
                            // vehicle spawned afterwards can be moved.
                            if (preDispatchVehicles != null &&
                                preDispatchVehicles.Contains(vehicle.Handle))
                            {
                                continue;
                            }

                            if (!MatchesUnitKind(vehicle, unitKind))
                            {
                                continue;
                            }

                            // A vehicle is skipped only when it is more than 2500 m from both the
                            // scene and the staging point.
                            if (vehicle.DistanceTo(scenePosition) > 2500.0f &&
                                vehicle.DistanceTo(stagingPosition) > 2500.0f)
                            {
                                continue;
                            }

                            TeleportResponderVehicle(
                                vehicle,
                                stagingPosition,
                                scenePosition);
                            // Only the first match is moved. If no vehicle matches within 8 s, the
                            // fiber simply ends.
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    PrLog.Error("Staged spawn placement failed: " + ex.Message);
                }
            }, "CalloutResponse.StagedSpawnPlacement");
        }

        /// <summary>
        /// Collects handles of all existing vehicles. A failure part-way returns whatever was
        /// collected, which may be empty.
        /// </summary>
        private static HashSet<PoolHandle> SnapshotVehicleHandles()
        {
            HashSet<PoolHandle> handles = new HashSet<PoolHandle>();

            try
            {
                foreach (Vehicle vehicle in World.GetAllVehicles())
                {
                    if (vehicle)
                    {
                        handles.Add(vehicle.Handle);
                    }
                }
            }
            catch
            {
            }

            return handles;
        }

        /// <summary>
        /// Snaps the staging point to the nearest street, or uses it as is when that lookup throws,
        /// and turns the vehicle and its driver to face the scene.
        /// </summary>
        private static void TeleportResponderVehicle(Vehicle vehicle, Vector3 stagingPosition, Vector3 scenePosition)
        {
            if (!vehicle)
            {
                return;
            }

            try
            {
                Vector3 placementPosition;
                try
                {
                    placementPosition = World.GetNextPositionOnStreet(stagingPosition);
                }
                catch
                {
                    placementPosition = stagingPosition;
                }

                vehicle.Position = placementPosition;

                float heading = GetHeadingTo(placementPosition, scenePosition);
                Rage.Native.NativeFunction.Natives.SET_ENTITY_HEADING(vehicle, heading);

                if (vehicle.HasDriver && vehicle.Driver)
                {
                    Rage.Native.NativeFunction.Natives.SET_ENTITY_HEADING(vehicle.Driver, heading);
                }
            }
            catch (Exception ex)
            {
                PrLog.Error("Failed moving responder to staged spawn position: " + ex.Message);
            }
        }

        /// <summary>
        /// Heading in degrees from atan2 of the X and Y differences, wrapped into 0–360. From
        /// (0,0): to (0,10) gives 0, to (10,0) gives 90, and to (-10,0) gives -90, which becomes
        /// 270.
        /// </summary>
        private static float GetHeadingTo(Vector3 from, Vector3 to)
        {
            float heading = (float)(Math.Atan2(to.X - from.X, to.Y - from.Y) * 180.0 / Math.PI);
            if (heading < 0.0f)
            {
                heading += 360.0f;
            }

            return heading;
        }

        private static float GetHeadingFromDirection(Vector3 direction)
        {
            if (IsVectorNearlyZero(direction))
            {
                return 0.0f;
            }

            return GetHeadingTo(Vector3.Zero, direction);
        }

        /// <summary>
        /// Matches by substrings of the lowercased model name. A model whose name cannot be read
        /// never matches, and patrol and state patrol accept the same words.
        /// </summary>
        private static bool MatchesUnitKind(Vehicle vehicle, ResponseUnitKind unitKind)
        {
            if (!vehicle)
            {
                return false;
            }

            string modelName = string.Empty;
            try
            {
                modelName = (vehicle.Model.Name ?? string.Empty).ToLowerInvariant();
            }
            catch
            {
                return false;
            }

            switch (unitKind)
            {
                case ResponseUnitKind.Ambulance:
                    return modelName.Contains("ambulance") || modelName.Contains("ems");
                case ResponseUnitKind.Firetruck:
                    return modelName.Contains("fire") || modelName.Contains("firetruk");
                case ResponseUnitKind.Swat:
                    return modelName.Contains("riot") ||
                           modelName.Contains("swat") ||
                           modelName.Contains("noose") ||
                           modelName.Contains("fbi");
                case ResponseUnitKind.Coroner:
                    return modelName.Contains("coroner") ||
                           modelName.Contains("pranger") ||
                           modelName.Contains("medical");
                case ResponseUnitKind.Patrol:
                case ResponseUnitKind.StatePatrol:
                    return modelName.Contains("police") ||
                           modelName.Contains("sheriff") ||
                           modelName.Contains("state") ||
                           modelName.Contains("lspd") ||
                           modelName.Contains("bcso") ||
                           modelName.Contains("sasp") ||
                           modelName.Contains("sahp");
                default:
                    return false;
            }
        }

        /// <summary>
        /// Null blips are skipped, and deletion errors are swallowed.
        /// </summary>
        private static void TryDeleteBlip(Blip blip)
        {
            if (blip == null)
            {
                return;
            }

            try
            {
                blip.Delete();
            }
            catch
            {
            }
        }


        /// <summary>
        /// Short labels used in prompts, logs and blip names; unknown kinds fall back to the enum
        /// name.
        /// </summary>
        private static string GetUnitKindLabel(ResponseUnitKind unitKind)
        {
            switch (unitKind)
            {
                case ResponseUnitKind.Patrol:
                    return "patrol";
                case ResponseUnitKind.StatePatrol:
                    return "state patrol";
                case ResponseUnitKind.Swat:
                    return "SWAT";
                case ResponseUnitKind.Ambulance:
                    return "EMS";
                case ResponseUnitKind.Firetruck:
                    return "fire";
                case ResponseUnitKind.Coroner:
                    return "coroner";
                default:
                    return unitKind.ToString();
            }
        }

        /// <summary>
        /// Code 3 beats Code 2, which beats Code 1; an empty or null plan gives Code 1.
        /// </summary>
        private static ManualRequestCode GetHighestResponseCode(DispatchPlan plan)
        {
            if (plan == null || plan.Requests == null || plan.Requests.Count == 0)
            {
                return ManualRequestCode.Code1;
            }

            if (plan.Requests.Any(r => r.ResponseCode == ManualRequestCode.Code3))
            {
                return ManualRequestCode.Code3;
            }

            if (plan.Requests.Any(r => r.ResponseCode == ManualRequestCode.Code2))
            {
                return ManualRequestCode.Code2;
            }

            return ManualRequestCode.Code1;
        }

        /// <summary>
        /// Names either the missing profile match, for a null snapshot or Unknown tier, or the
        /// empty plan with its tier and explanation.
        /// </summary>
        private static string BuildEmptyPlanDebugMessage(IncidentSnapshot snapshot, DispatchPlan plan)
        {
            string label = GetSnapshotDisplayLabel(snapshot);

            if (snapshot == null || snapshot.MatchedPriority == PriorityTier.Unknown)
            {
                return "No ResponseProfiles.xml match found for: " + label + ". Auto backup skipped.";
            }

            string planExplanation = plan != null && !string.IsNullOrWhiteSpace(plan.Explanation)
                ? " " + plan.Explanation
                : string.Empty;

            return "Auto backup plan contains 0 units for " +
                   GetPriorityLabel(snapshot.MatchedPriority) +
                   " (" + label + ")." + planExplanation;
        }

        /// <summary>
        /// Uses the first non-blank value among friendly name, callout name, matched phrase and
        /// source text, trimmed.
        /// </summary>
        private static string GetSnapshotDisplayLabel(IncidentSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return "Unknown callout";
            }

            if (!string.IsNullOrWhiteSpace(snapshot.FriendlyName))
            {
                return snapshot.FriendlyName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(snapshot.CalloutName))
            {
                return snapshot.CalloutName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(snapshot.MatchedPhrase))
            {
                return snapshot.MatchedPhrase.Trim();
            }

            if (!string.IsNullOrWhiteSpace(snapshot.SourceText))
            {
                return snapshot.SourceText.Trim();
            }

            return "Unknown callout";
        }

        /// <summary>
        /// Keeps the plan's first requests up to the free slots. Example: MaxActiveResponders 8, 3
        /// active, 1 held and 2 waiting on the roll-in prompt leave 2 slots, so a 5-unit plan keeps
        /// its first 2. The builders add service units before patrol, so those are kept first.
        /// </summary>
        private DispatchPlan CapPlanToAvailableSlots(DispatchPlan plan)
        {
            if (plan == null || !plan.HasUnits)
            {
                return plan;
            }

            int stagedPendingCount = _stagedDispatches.Count(item => item != null && !item.Released);
            int rollInPendingCount = _pendingStagedRollIn != null ? _pendingStagedRollIn.PendingCount : 0;
            int availableSlots = Math.Max(
                0,
                EntryPoint.Config.MaxActiveResponders - _responderTracker.ActiveRequestedCount - stagedPendingCount - rollInPendingCount);

            if (availableSlots >= plan.TotalUnits)
            {
                return plan;
            }

            if (availableSlots <= 0)
            {
                return new DispatchPlan(plan.Priority, Array.Empty<DispatchUnitRequest>(), "Responder cap already reached.");
            }

            List<DispatchUnitRequest> cappedRequests = plan.Requests.Take(availableSlots).ToList();
            return new DispatchPlan(
                plan.Priority,
                cappedRequests,
                plan.Explanation + " Capped to available responder slots.");
        }

        /// <summary>
        /// Builds a pursuit wave from the profile matched on the text "pursuit"; without a match,
        /// the tier comes from the callout or defaults to Medium. Service units are added only for
        /// a matched profile, followed by tier-based patrol units.
        /// </summary>
        private DispatchPlan BuildPursuitPlan(IncidentSnapshot snapshot)
        {
            List<DispatchUnitRequest> requests = new List<DispatchUnitRequest>();
            bool allowPatrol = IsAutoPatrolAllowed();
            bool allowSwat = IsAutoSwatAllowed();

            PriorityMatchResult pursuitProfile = EntryPoint.MatchResponseProfileText("pursuit");
            PriorityTier tier = pursuitProfile != null && pursuitProfile.IsMatch
                ? pursuitProfile.Tier
                : ResolveFallbackPursuitTier(snapshot);

            if (tier == PriorityTier.Unknown)
            {
                return new DispatchPlan(
                    PriorityTier.Unknown,
                    requests,
                    "No pursuit response profile was found.");
            }

            AppendPursuitProfileServiceUnits(requests, pursuitProfile, tier, allowSwat);
            int patrolCount = GetPatrolCountForTier(tier);

            if (allowPatrol)
            {
                AddPatrolUnits(
                    requests,
                    patrolCount,
                    ResolveAutoResponseCode(tier),
                    GetPriorityLabel(tier) + " pursuit patrol",
                    true);
            }
            else
            {
                if (patrolCount > 0)
                {
                    EntryPoint.DebugNotify(GetPriorityLabel(tier) + " pursuit patrol is disabled.");
                }
            }

            string matchedPhrase = pursuitProfile != null && pursuitProfile.IsMatch && !string.IsNullOrWhiteSpace(pursuitProfile.Phrase)
                ? pursuitProfile.Phrase
                : "fallback";

            string explanation = string.Format(
                "Pursuit escalation package uses the {0} response profile from ResponseProfiles.xml. Patrol={1}. Match={2}.",
                GetPriorityLabel(tier),
                patrolCount,
                matchedPhrase);

            return new DispatchPlan(tier, requests, explanation);
        }

        /// <summary>
        /// Uses the callout's matched tier when the callout itself looks like a pursuit by
        /// category, phrase or source text; otherwise Medium.
        /// </summary>
        private static PriorityTier ResolveFallbackPursuitTier(IncidentSnapshot snapshot)
        {
            if (snapshot != null && snapshot.MatchedPriority != PriorityTier.Unknown)
            {
                bool isPursuitCallout = string.Equals(snapshot.MatchedCategory, "Pursuit", StringComparison.OrdinalIgnoreCase) ||
                                        ContainsPursuitWord(snapshot.MatchedPhrase) ||
                                        ContainsPursuitWord(snapshot.SourceText);

                if (isPursuitCallout)
                {
                    return snapshot.MatchedPriority;
                }
            }

            return PriorityTier.Medium;
        }

        /// <summary>
        /// Case-insensitive substring test for "pursuit"; blank input is false.
        /// </summary>
        private static bool ContainsPursuitWord(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.IndexOf("pursuit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Adds ambulance, fire, SWAT and coroner counts from the pursuit profile. SWAT always goes
        /// Code 3 and is skipped when auto SWAT is off.
        /// </summary>
        private void AppendPursuitProfileServiceUnits(
            List<DispatchUnitRequest> requests,
            PriorityMatchResult pursuitProfile,
            PriorityTier tier,
            bool allowSwat)
        {
            if (pursuitProfile == null || !pursuitProfile.IsMatch || requests == null)
            {
                return;
            }

            ManualRequestCode responseCode = ResolveAutoResponseCode(tier);
            AddServiceUnits(requests, ResponseUnitKind.Ambulance, pursuitProfile.AmbulanceCount, responseCode, "pursuit profile ambulance");
            AddServiceUnits(requests, ResponseUnitKind.Firetruck, pursuitProfile.FireCount, responseCode, "pursuit profile fire");

            if (allowSwat)
            {
                AddServiceUnits(requests, ResponseUnitKind.Swat, pursuitProfile.SwatCount, ManualRequestCode.Code3, "pursuit profile SWAT");
            }
            else
            {
                if (pursuitProfile.SwatCount > 0)
                {
                    EntryPoint.DebugNotify("ResponseProfiles.xml requested pursuit SWAT, but Auto SWAT is disabled.");
                }
            }

            AddServiceUnits(requests, ResponseUnitKind.Coroner, pursuitProfile.CoronerCount, responseCode, "pursuit profile coroner");
        }

        /// <summary>
        /// Builds the callout plan from the snapshot's matched tier: profile service units first,
        /// then a random number of patrol units for the tier. An Unknown tier gives an empty plan.
        /// </summary>
        private DispatchPlan BuildPlan(IncidentSnapshot snapshot)
        {
            List<DispatchUnitRequest> requests = new List<DispatchUnitRequest>();
            bool allowPatrol = IsAutoPatrolAllowed();
            bool allowSwat = IsAutoSwatAllowed();

            PriorityTier tier = snapshot != null ? snapshot.MatchedPriority : PriorityTier.Unknown;
            int patrolCount = GetPatrolCountForTier(tier);

            if (tier == PriorityTier.Unknown)
            {
                return new DispatchPlan(PriorityTier.Unknown, requests, "No matching priority phrase found.");
            }

            AppendProfileServiceUnits(requests, snapshot, tier, allowSwat);

            if (allowPatrol)
            {
                AddPatrolUnits(
                    requests,
                    patrolCount,
                    ResolveAutoResponseCode(tier),
                    GetPriorityLabel(tier) + " patrol",
                    false);
            }
            else
            {
                if (patrolCount > 0)
                {
                    EntryPoint.DebugNotify(GetPriorityLabel(tier) + " auto patrol is disabled.");
                }
            }

            string explanation = BuildPlanExplanation(tier, patrolCount, snapshot);
            return new DispatchPlan(tier, requests, explanation);
        }

        /// <summary>
        /// Adds up to 24 patrol units, choosing local or state patrol independently for each one.
        /// </summary>
        private void AddPatrolUnits(List<DispatchUnitRequest> requests, int count, ManualRequestCode responseCode, string reason, bool isPursuit)
        {
            if (requests == null || count <= 0)
            {
                return;
            }

            int limited = Math.Max(0, Math.Min(count, 24));
            for (int i = 0; i < limited; i++)
            {
                requests.Add(new DispatchUnitRequest(
                    ChoosePatrolAgencyMix(isPursuit),
                    responseCode,
                    reason));
            }
        }

        /// <summary>
        /// Picks state patrol with the configured percentage, clamped to 0–100. With 80, values
        /// 0–79 of the 0–99 draw give state patrol.
        /// </summary>
        private ResponseUnitKind ChoosePatrolAgencyMix(bool isPursuit)
        {
            int statePercent = isPursuit
                ? (EntryPoint.Config != null ? EntryPoint.Config.PursuitPatrolStatePercent : 80)
                : (EntryPoint.Config != null ? EntryPoint.Config.GeneralPatrolStatePercent : 50);

            statePercent = Math.Max(0, Math.Min(100, statePercent));
            return _random.Next(0, 100) < statePercent
                ? ResponseUnitKind.StatePatrol
                : ResponseUnitKind.Patrol;
        }

        /// <summary>
        /// Draws a patrol count inclusive of both config bounds for the tier. For example, bounds
        /// of 2 and 4 yield 2, 3 or 4; an Unknown tier yields 0.
        /// </summary>
        private int GetPatrolCountForTier(PriorityTier tier)
        {
            switch (tier)
            {
                case PriorityTier.NoPriority:
                    return _random.Next(EntryPoint.Config.NoPriorityMinUnits, EntryPoint.Config.NoPriorityMaxUnits + 1);
                case PriorityTier.Low:
                    return _random.Next(EntryPoint.Config.LowMinUnits, EntryPoint.Config.LowMaxUnits + 1);
                case PriorityTier.Medium:
                    return _random.Next(EntryPoint.Config.MediumMinUnits, EntryPoint.Config.MediumMaxUnits + 1);
                case PriorityTier.High:
                    return _random.Next(EntryPoint.Config.HighMinUnits, EntryPoint.Config.HighMaxUnits + 1);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Adds the snapshot's matched service counts at the tier's response code; SWAT always goes
        /// Code 3 and is skipped when auto SWAT is off.
        /// </summary>
        private void AppendProfileServiceUnits(List<DispatchUnitRequest> requests, IncidentSnapshot snapshot, PriorityTier tier, bool allowSwat)
        {
            if (snapshot == null || requests == null)
            {
                return;
            }

            ManualRequestCode responseCode = ResolveAutoResponseCode(tier);
            AddServiceUnits(requests, ResponseUnitKind.Ambulance, snapshot.MatchedAmbulanceCount, responseCode, "profile ambulance");
            AddServiceUnits(requests, ResponseUnitKind.Firetruck, snapshot.MatchedFireCount, responseCode, "profile fire");

            if (allowSwat)
            {
                AddServiceUnits(requests, ResponseUnitKind.Swat, snapshot.MatchedSwatCount, ManualRequestCode.Code3, "profile SWAT");
            }
            else
            {
                if (snapshot.MatchedSwatCount > 0)
                {
                    EntryPoint.DebugNotify("ResponseProfiles.xml requested SWAT, but Auto SWAT is disabled.");
                }
            }

            AddServiceUnits(requests, ResponseUnitKind.Coroner, snapshot.MatchedCoronerCount, responseCode, "profile coroner");
        }

        /// <summary>
        /// Adds count copies of one request, capped at 24; zero or negative counts add nothing.
        /// </summary>
        private static void AddServiceUnits(List<DispatchUnitRequest> requests, ResponseUnitKind kind, int count, ManualRequestCode responseCode, string reason)
        {
            if (requests == null || count <= 0)
            {
                return;
            }

            int limited = Math.Max(0, Math.Min(count, 24));
            for (int i = 0; i < limited; i++)
            {
                requests.Add(new DispatchUnitRequest(kind, responseCode, reason));
            }
        }

        /// <summary>
        /// No priority and Low get Code 1, Medium gets Code 1 or Code 2 at even odds, and High gets
        /// Code 3.
        /// </summary>
        private ManualRequestCode ResolveAutoResponseCode(PriorityTier tier)
        {
            switch (tier)
            {
                case PriorityTier.NoPriority:
                case PriorityTier.Low:
                    return ManualRequestCode.Code1;
                case PriorityTier.Medium:
                    return _random.Next(0, 2) == 0 ? ManualRequestCode.Code1 : ManualRequestCode.Code2;
                case PriorityTier.High:
                    return ManualRequestCode.Code3;
                default:
                    return ManualRequestCode.Code1;
            }
        }

        /// <summary>
        /// Reports the profile's service counts as matched, even when SWAT was left out because
        /// auto SWAT is disabled.
        /// </summary>
        private static string BuildPlanExplanation(PriorityTier tier, int patrolCount, IncidentSnapshot snapshot)
        {
            string categoryInfo = snapshot != null && !string.IsNullOrWhiteSpace(snapshot.MatchedCategory)
                ? " Category=" + snapshot.MatchedCategory + "."
                : string.Empty;

            int ems = snapshot != null ? snapshot.MatchedAmbulanceCount : 0;
            int fire = snapshot != null ? snapshot.MatchedFireCount : 0;
            int swat = snapshot != null ? snapshot.MatchedSwatCount : 0;
            int coroner = snapshot != null ? snapshot.MatchedCoronerCount : 0;

            string profileInfo = string.Format(
                " Services: EMS={0}, Fire={1}, SWAT={2}, Coroner={3}.",
                ems,
                fire,
                swat,
                coroner);

            return GetPriorityLabel(tier) + " auto package. Patrol=" + patrolCount + "." + categoryInfo + profileInfo;
        }

        /// <summary>
        /// Human-readable tier names used in explanations and debug messages.
        /// </summary>
        private static string GetPriorityLabel(PriorityTier tier)
        {
            switch (tier)
            {
                case PriorityTier.NoPriority:
                    return "No priority";
                case PriorityTier.Low:
                    return "Low priority";
                case PriorityTier.Medium:
                    return "Medium priority";
                case PriorityTier.High:
                    return "High priority";
                default:
                    return "Unknown priority";
            }
        }

        /// <summary>
        /// Adds a random whole number of seconds between the min and max to now, inclusive, with
        /// reversed bounds reordered. The defaults give 90–180 s.
        /// </summary>
        private DateTime ComputeNextPursuitEscalationTime()
        {
            int minSeconds = GetPursuitEscalationMinSeconds();
            int maxSeconds = GetPursuitEscalationMaxSeconds();
            int offsetSeconds = _random.Next(
                Math.Min(minSeconds, maxSeconds),
                Math.Max(minSeconds, maxSeconds) + 1);
            return DateTime.UtcNow.AddSeconds(offsetSeconds);
        }

        /// <summary>
        /// These settings are read by property name at run time and fall back to the given defaults
        /// when the config lacks them.
        /// </summary>
        private static bool IsPursuitEscalationEnabled()
        {
            return ReadOptionalConfigBool("PursuitEscalationEnabled", true);
        }

        private static int GetPursuitEscalationMinSeconds()
        {
            return ReadOptionalConfigInt("PursuitEscalationMinSeconds", 90);
        }

        private static int GetPursuitEscalationMaxSeconds()
        {
            return ReadOptionalConfigInt("PursuitEscalationMaxSeconds", 180);
        }

        private static int GetPursuitMaxEscalations()
        {
            return ReadOptionalConfigInt("PursuitMaxEscalations", 3);
        }

        private static bool IsAutoPatrolAllowed()
        {
            return ReadOptionalConfigBool("AutoAllowPatrol", true);
        }

        private static bool IsAutoSwatAllowed()
        {
            return ReadOptionalConfigBool("AutoAllowSwat", true);
        }

        /// <summary>
        /// Returns the property only when it exists with exactly type bool; a missing config, a
        /// missing property, a different type or any reflection error gives the default.
        /// </summary>
        private static bool ReadOptionalConfigBool(string propertyName, bool defaultValue)
        {
            try
            {
                object config = EntryPoint.Config;
                if (config == null)
                {
                    return defaultValue;
                }

                System.Reflection.PropertyInfo property = config.GetType().GetProperty(propertyName);
                if (property == null || property.PropertyType != typeof(bool))
                {
                    return defaultValue;
                }

                return (bool)property.GetValue(config, null);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Same lookup as the bool reader, but the property type must be exactly int.
        /// </summary>
        private static int ReadOptionalConfigInt(string propertyName, int defaultValue)
        {
            try
            {
                object config = EntryPoint.Config;
                if (config == null)
                {
                    return defaultValue;
                }

                System.Reflection.PropertyInfo property = config.GetType().GetProperty(propertyName);
                if (property == null || property.PropertyType != typeof(int))
                {
                    return defaultValue;
                }

                return (int)property.GetValue(config, null);
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
