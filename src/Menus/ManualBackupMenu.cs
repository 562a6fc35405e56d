/*
 * Runs the in-game Manual Backup Request menu, which sends a chosen unit type at a chosen response
 * code to the accepted callout through the current backup provider. Process has to be called
 * repeatedly: it sends at most one queued request, drops queued work when the callout ends or
 * changes, and toggles the menu when the hotkey is pressed. A dispatch either goes out at once to
 * a staggered point near the scene or waits in a FIFO queue tagged with the callout signature. It
 * waits when the provider supports exact locations and the player is beyond RespondRadius. Both
 * paths share one cooldown deadline, the slot counter and the cap on active plus queued
 * responders, and Refresh rewrites the row labels after each change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rage;
using RAGENativeUI;
using RAGENativeUI.Elements;
using CalloutResponse.Core.Incidents;
using CalloutResponse.Core.Logging;
using CalloutResponse.Core.Providers;

namespace CalloutResponse.Core.Menus
{
    internal sealed class ManualBackupMenu
    {
        /// <summary>
        /// A request held back because the player was too far away; it stores the callout signature
        /// at queue time, so it is not sent into a different callout. It also stores the slot index
        /// handed out when it was selected.
        /// </summary>
        private sealed class PendingManualRequest
        {
            public ResponseUnitKind UnitKind { get; set; }
            public ManualRequestCode ResponseCode { get; set; }
            public string CalloutSignature { get; set; }
            public int DispatchSlotIndex { get; set; }
        }

        private readonly UIMenu _menu;
        private readonly UIMenuItem _calloutItem;
        private readonly UIMenuItem _priorityItem;
        private readonly UIMenuItem _profileItem;
        private readonly UIMenuItem _providerItem;
        private readonly UIMenuItem _activeRespondersItem;
        private readonly UIMenuItem _queuedRequestsItem;
        private readonly UIMenuListItem _codeItem;
        private readonly UIMenuListItem _typeItem;
        private readonly UIMenuItem _dispatchSelectedItem;
        private readonly UIMenuItem _clearQueueItem;
        private readonly UIMenuItem _dismissAllItem;
        private readonly UIMenuItem _snapshotItem;
        /// <summary>
        /// Signature seen on the last CleanupStaleQueue pass; null until a callout is seen, so the
        /// first accepted callout always counts as a change and resets the slot counter.
        /// </summary>
        private string _lastKnownCalloutSignature;
        /// <summary>
        /// Hotkey state from the previous Process call, used to act only on the press edge so
        /// holding the key does not toggle the menu on every call.
        /// </summary>
        private bool _wasMenuHotkeyDown;
        /// <summary>
        /// Last slot handed out; each DispatchSelected call takes the next one (1, 2, 3...) even if
        /// the unit is then queued or fails, so units of one callout get different staggered
        /// points. Reset to 0 when the callout ends or changes.
        /// </summary>
        private int _dispatchSlotSequence;
        /// <summary>
        /// Indexed by _typeItem's selected index, so its order must stay the same as the labels in
        /// that list: index 2 ('SWAT') maps to Swat.
        /// </summary>
        private readonly ResponseUnitKind[] _requestTypeMap = new ResponseUnitKind[]
        {
            ResponseUnitKind.Patrol,
            ResponseUnitKind.StatePatrol,
            ResponseUnitKind.Swat,
            ResponseUnitKind.Ambulance,
            ResponseUnitKind.Firetruck,
            ResponseUnitKind.Coroner
        };

        /// <summary>
        /// FIFO of requests waiting for the player to come within range; its count is part of the
        /// responder cap, so queued units hold their place before they spawn.
        /// </summary>
        private readonly Queue<PendingManualRequest> _pendingRequests = new Queue<PendingManualRequest>();

        /// <summary>
        /// Earliest time the next unit may be sent, shared by immediate and queued dispatches;
        /// MinValue means no cooldown is running.
        /// </summary>
        private DateTime _nextQueuedDispatchAllowedAtUtc = DateTime.MinValue;

        public ManualBackupMenu(MenuPool menuPool)
        {
            _menu            = new UIMenu("Callout Response", "Manual Backup Request");
            _menu.SetBannerType(Color.FromArgb(32, 32, 32));
            // With the mouse off, camera movement allowed and control disabling off, the player
            // keeps driving and looking around while the menu is open.
            _menu.MouseControlsEnabled = false;
            _menu.AllowCameraMovement = true;
            _menu.ControlDisablingEnabled = false;

            // Info rows are disabled so they only show text; Refresh fills their right labels and
            // descriptions.
            _calloutItem = new UIMenuItem("Active Callout", "The accepted callout currently tied to this menu.") { Enabled = false };
            _priorityItem = new UIMenuItem("Priority", "The currently matched callout priority.") { Enabled = false };
            _profileItem = new UIMenuItem("Incident Profile", "The matched phrase or profile tag currently influencing the callout readout.") { Enabled = false };
            _providerItem = new UIMenuItem("Provider", "The provider currently handling requests.") { Enabled = false };
            _activeRespondersItem = new UIMenuItem("Active Responders", "Callout Response tracked responders currently active against the configured hard limit.") { Enabled = false };
            _queuedRequestsItem = new UIMenuItem("Queued Requests", "Manual requests waiting for the player to get within the configured response distance.") { Enabled = false };
            // List order must match ManualRequestCode's numeric values, since DispatchSelected and
            // Refresh cast the selected index straight to that enum.
            _codeItem = new UIMenuListItem(
                "Response Code",
                "Choose the requested response code.",
                new object[] { "Code 1", "Code 2", "Code 3" });
            _typeItem = new UIMenuListItem(
                "Request Type",
                "Choose the responding unit package. Press Enter here or use Dispatch Selected Unit.",
                new object[] { "Local Patrol", "State Patrol", "SWAT", "Ambulance", "Firetruck", "Coroner" });
            _dispatchSelectedItem = new UIMenuItem("Dispatch Selected Unit", "Request the currently selected unit type and response code.");
            _clearQueueItem = new UIMenuItem("Clear Queued Manual Requests", "Clear manual requests that are waiting for release distance.");
            _dismissAllItem = new UIMenuItem("Dismiss Callout Response Units", "Dismiss every responder currently tracked by Callout Response.");
            _snapshotItem = new UIMenuItem("Current Incident Snapshot", "Debug-only current incident snapshot.") { Enabled = false };

            // Items appear in the order added: read-only status rows first, then the choices and
            // actions.
            _menu.AddItem(_calloutItem);
            _menu.AddItem(_priorityItem);
            _menu.AddItem(_profileItem);
            _menu.AddItem(_providerItem);
            _menu.AddItem(_activeRespondersItem);
            _menu.AddItem(_queuedRequestsItem);
            _menu.AddItem(_codeItem);
            _menu.AddItem(_typeItem);
            _menu.AddItem(_dispatchSelectedItem);
            _menu.AddItem(_clearQueueItem);
            _menu.AddItem(_dismissAllItem);
            _menu.AddItem(_snapshotItem);

            _menu.OnMenuOpen += Menu_OnMenuOpen;
            _menu.OnItemSelect += Menu_OnItemSelect;

            menuPool.Add(_menu);
        }

        public bool IsVisible { get { return _menu.Visible; } }

        public void Hide()
        {
            _menu.Visible = false;
        }

        public void Process()
        {
            // Queue work runs before the hotkey handling and whether or not the menu is visible,
            // so queued units still go out while the menu is closed.
            ProcessQueuedRequests();
            CleanupStaleQueue();

            if (Bootstrap.EntryPoint.Config == null || Bootstrap.EntryPoint.CalloutTracker == null)
            {
                return;
            }
            bool menuHotkeyDown = Bootstrap.EntryPoint.IsManualMenuHotkeyDown();
            bool configHotkeyDown = Bootstrap.EntryPoint.IsConfigMenuHotkeyDown();
            if (menuHotkeyDown && !_wasMenuHotkeyDown)
            {
                bool configMenuVisible = Bootstrap.EntryPoint.IsConfigMenuVisible;
                // When the config menu is open or its hotkey is held at the same time, the press
                // is ignored. The state is still stored, so a key that is still held does not fire
                // once the other menu closes.
                if (configMenuVisible || configHotkeyDown)
                {
                    _wasMenuHotkeyDown = menuHotkeyDown;
                    return;
                }

                if (!Bootstrap.EntryPoint.CalloutTracker.HasAcceptedCallout)
                {
                    Bootstrap.EntryPoint.Notify("Manual Backup Request only opens after you accept a callout.");
                }
                else
                {
                    // The config menu is hidden first so the two menus are not shown together, and
                    // labels are refreshed before showing; a press while the menu is open hides
                    // it.
                    Bootstrap.EntryPoint.HideConfigMenu();
                    Refresh();
                    _menu.Visible = !_menu.Visible;
                }
            }

            _wasMenuHotkeyDown = menuHotkeyDown;
        }

        /// <summary>
        /// Queued requests count against the cap as well as active ones. Example: with
        /// MaxActiveResponders 6, four active and one queued gives 5 &lt; 6, so one more is
        /// allowed; with two queued the total is 6 and the request is refused.
        /// </summary>
        private bool CanAcceptAnotherManualUnit()
        {
            int activeRequestedCount = Bootstrap.EntryPoint.ResponderTracker.ActiveRequestedCount;
            int pendingCount = _pendingRequests.Count;
            int totalBudget = activeRequestedCount + pendingCount;
            return totalBudget < Bootstrap.EntryPoint.Config.MaxActiveResponders;
        }
        /// <summary>
        /// Handles at most one request per call, always the head of the queue. The head is only
        /// peeked until every gate passes, so a request still out of range holds back the ones
        /// behind it.
        /// </summary>
        private void ProcessQueuedRequests()
        {
            if (_pendingRequests.Count == 0)
            {
                return;
            }

            // Waits out the cooldown set by the last successful dispatch from either path.
            if (DateTime.UtcNow < _nextQueuedDispatchAllowedAtUtc)
            {
                return;
            }

            IBackupProvider provider = Bootstrap.EntryPoint.ResolveProviderForManualRequest();
            if (provider == null || Bootstrap.EntryPoint.CalloutTracker == null || !Bootstrap.EntryPoint.CalloutTracker.HasAcceptedCallout)
            {
                return;
            }

            // Only active units are compared here, not active plus queued, because the queued
            // requests were already counted when they were let in.
            if (Bootstrap.EntryPoint.ResponderTracker.ActiveRequestedCount >= Bootstrap.EntryPoint.Config.MaxActiveResponders)
            {
                return;
            }

            PendingManualRequest pending = _pendingRequests.Peek();
            string currentSignature = Bootstrap.EntryPoint.CalloutTracker.BuildSignature();
            // A head from another callout is removed and nothing is sent on this call; the entries
            // behind it are checked on later calls.
            if (!string.Equals(pending.CalloutSignature, currentSignature, StringComparison.OrdinalIgnoreCase))
            {
                _pendingRequests.Dequeue();
                Bootstrap.EntryPoint.DebugNotify("Removed a stale queued manual request from a previous callout.");
                Refresh();
                return;
            }

            // The target is resolved again on each call, so the distance check uses the scene
            // position as it is now, not as it was when the request was queued.
            Vector3 target;
            if (!Bootstrap.EntryPoint.TryResolveDispatchTarget(provider, out target))
            {
                return;
            }

            // Providers without exact locations skip the distance gate and get the raw target.
            if (provider.Capabilities.SupportsExactLocation)
            {
                float distance = Game.LocalPlayer.Character.Position.DistanceTo(target);
                if (distance > Bootstrap.EntryPoint.Config.RespondRadius)
                {
                    return;
                }
            }

            // Removed before the request is sent, so a failed dispatch is dropped with a notice
            // rather than retried.
            _pendingRequests.Dequeue();

            // Uses the slot stored at queue time, so a queued unit gets the same staggered point
            // it would have had if it had been sent at once.
            Vector3 requestTarget = provider.Capabilities.SupportsExactLocation
                ? Bootstrap.EntryPoint.GetStaggeredDispatchTarget(target, pending.DispatchSlotIndex, Bootstrap.EntryPoint.ShouldTreatAsPursuitRequest(pending.UnitKind))
                : target;

            string message;
            bool dispatched = provider.RequestUnit(requestTarget, pending.UnitKind, pending.ResponseCode, out message);
            PrLog.Info(message);

            if (dispatched)
            {
                Bootstrap.EntryPoint.ResponderTracker.RegisterRequest(pending.UnitKind, provider.DisplayName);
                // The cooldown starts only after a success; a failure leaves the deadline as it
                // was, so the next request can go out on the next call.
                _nextQueuedDispatchAllowedAtUtc = DateTime.UtcNow.AddMilliseconds(Bootstrap.EntryPoint.GetRecommendedInterUnitDelayMs(pending.ResponseCode, true));
                Bootstrap.EntryPoint.QueueManualDispatchAnnouncement(pending.UnitKind, pending.ResponseCode, Bootstrap.EntryPoint.ShouldTreatAsPursuitRequest(pending.UnitKind));
            }
            else
            {
                Bootstrap.EntryPoint.Notify("Queued manual backup failed to dispatch.");
            }

            Refresh();
        }

        /// <summary>
        /// With no accepted callout, this empties the queue and resets the cooldown, slot counter
        /// and signature. When the signature changes (compared ignoring case), it clears the same
        /// way and stores the new signature.
        /// </summary>
        private void CleanupStaleQueue()
        {
            if (Bootstrap.EntryPoint.CalloutTracker == null || !Bootstrap.EntryPoint.CalloutTracker.HasAcceptedCallout)
            {
                if (_pendingRequests.Count > 0)
                {
                    _pendingRequests.Clear();
                    _nextQueuedDispatchAllowedAtUtc = DateTime.MinValue;
                }

                _dispatchSlotSequence = 0;
                _lastKnownCalloutSignature = null;
                return;
            }

            string currentSignature = Bootstrap.EntryPoint.CalloutTracker.BuildSignature();
            if (!string.Equals(_lastKnownCalloutSignature, currentSignature, StringComparison.OrdinalIgnoreCase))
            {
                if (_pendingRequests.Count > 0)
                {
                    _pendingRequests.Clear();
                    _nextQueuedDispatchAllowedAtUtc = DateTime.MinValue;
                    Bootstrap.EntryPoint.DebugNotify("Cleared queued manual requests because the active callout changed.");
                }

                _dispatchSlotSequence = 0;

                _lastKnownCalloutSignature = currentSignature;
            }
        }

        private void Menu_OnMenuOpen(UIMenu sender)
        {
            Refresh();
        }

        private void Menu_OnItemSelect(UIMenu sender, UIMenuItem selectedItem, int index)
        {
            // Pressing Enter on the Request Type list dispatches just like the Dispatch Selected
            // Unit row; other rows have no action here.
            if (selectedItem == _typeItem || selectedItem == _dispatchSelectedItem)
            {
                DispatchSelected();
            }
            else if (selectedItem == _clearQueueItem)
            {
                ClearQueuedRequests();
            }
            else if (selectedItem == _dismissAllItem)
            {
                DismissTrackedResponders();
            }
        }

        /// <summary>
        /// Only the queue is emptied; the cooldown and slot counter are left as they are.
        /// </summary>
        private void ClearQueuedRequests()
        {
            if (_pendingRequests.Count == 0)
            {
                Bootstrap.EntryPoint.Notify("No queued manual requests to clear.");
                Refresh();
                return;
            }

            _pendingRequests.Clear();
            Bootstrap.EntryPoint.Notify("Queued manual backup requests cleared.");
            Refresh();
        }

        /// <summary>
        /// The same message is shown either way; only a success is also written to the log.
        /// </summary>
        private void DismissTrackedResponders()
        {
            string message;
            if (Bootstrap.EntryPoint.TryDismissAllKnownResponders(out message))
            {
                Bootstrap.EntryPoint.Notify(message);
                PrLog.Info(message + " from Manual Backup Request menu.");
            }
            else
            {
                Bootstrap.EntryPoint.Notify(message);
            }

            Refresh();
        }

        /// <summary>
        /// Checks run in order: provider, accepted callout, cooldown, cap, resolvable target. A
        /// request made during the cooldown is refused rather than queued.
        /// </summary>
        private void DispatchSelected()
        {
            IBackupProvider provider = Bootstrap.EntryPoint.ResolveProviderForManualRequest();
            if (provider == null)
            {
                Bootstrap.EntryPoint.Notify("No active provider available.");
                return;
            }

            if (!Bootstrap.EntryPoint.CalloutTracker.HasAcceptedCallout)
            {
                Bootstrap.EntryPoint.Notify("No accepted callout is active.");
                return;
            }

            if (DateTime.UtcNow < _nextQueuedDispatchAllowedAtUtc)
            {
                Bootstrap.EntryPoint.Notify("Manual dispatch is cooling down between unit requests.");
                return;
            }

            if (!CanAcceptAnotherManualUnit())
            {
                int usedBudget = Bootstrap.EntryPoint.ResponderTracker.ActiveRequestedCount + _pendingRequests.Count;
                Bootstrap.EntryPoint.Notify(string.Format(
                    "Manual backup limit reached: {0}/{1} responders are already active or queued.",
                    usedBudget,
                    Bootstrap.EntryPoint.Config.MaxActiveResponders));
                return;
            }

            Vector3 target;
            if (!Bootstrap.EntryPoint.TryResolveDispatchTarget(provider, out target))
            {
                Bootstrap.EntryPoint.Notify("Scene not resolved yet.");
                return;
            }

            ResponseUnitKind requestType = GetSelectedRequestType();
            ManualRequestCode code = (ManualRequestCode)_codeItem.Index;
            // The slot is taken before the distance check, so queued and immediate units of one
            // callout never share a number.
            int dispatchSlotIndex = ++_dispatchSlotSequence;

            if (provider.Capabilities.SupportsExactLocation)
            {
                float distance = Game.LocalPlayer.Character.Position.DistanceTo(target);
                if (distance > Bootstrap.EntryPoint.Config.RespondRadius)
                {
                    // The current signature is stored so ProcessQueuedRequests can drop the
                    // request if a different callout is active when it reaches the head.
                    _pendingRequests.Enqueue(new PendingManualRequest
                    {
                        UnitKind = requestType,
                        ResponseCode = code,
                        CalloutSignature = Bootstrap.EntryPoint.CalloutTracker.BuildSignature(),
                        DispatchSlotIndex = dispatchSlotIndex
                    });

                    Bootstrap.EntryPoint.Notify(string.Format("{0} queued until you are within {1}m.", requestType, Bootstrap.EntryPoint.Config.RespondRadius));
                    Refresh();
                    return;
                }
            }

            Vector3 requestTarget = provider.Capabilities.SupportsExactLocation
                ? Bootstrap.EntryPoint.GetStaggeredDispatchTarget(target, dispatchSlotIndex, Bootstrap.EntryPoint.ShouldTreatAsPursuitRequest(requestType))
                : target;

            string message;
            bool dispatched = provider.RequestUnit(requestTarget, requestType, code, out message);
            PrLog.Info(message);

            if (dispatched)
            {
                Bootstrap.EntryPoint.ResponderTracker.RegisterRequest(requestType, provider.DisplayName);
                // Starts the shared cooldown that both this method and ProcessQueuedRequests
                // check.
                _nextQueuedDispatchAllowedAtUtc = DateTime.UtcNow.AddMilliseconds(Bootstrap.EntryPoint.GetRecommendedInterUnitDelayMs(code, true));
                Bootstrap.EntryPoint.QueueManualDispatchAnnouncement(requestType, code, Bootstrap.EntryPoint.ShouldTreatAsPursuitRequest(requestType));
            }
            else
            {
                Bootstrap.EntryPoint.Notify("Manual backup failed to dispatch.");
            }

            Refresh();
        }

        private ResponseUnitKind GetSelectedRequestType()
        {
            // Clamps the list index into the map's range, e.g. 9 becomes 5 (Coroner) and -1
            // becomes 0 (Patrol), so an odd index cannot throw.
            int clampedIndex = Math.Max(0, Math.Min(_typeItem.Index, _requestTypeMap.Length - 1));
            return _requestTypeMap[clampedIndex];
        }

        private void Refresh()
        {
            IncidentSnapshot snapshot = Bootstrap.EntryPoint.BuildCurrentSnapshot();
            IBackupProvider provider = Bootstrap.EntryPoint.ResolveProviderForManualRequest();

            // Falls back from FriendlyName to CalloutName to a fixed text; a blank MatchedPhrase
            // shows as 'General'.
            string calloutName = snapshot == null ? "No active callout." : (snapshot.FriendlyName ?? snapshot.CalloutName ?? "No active callout.");
            string matchedProfile = snapshot != null && !string.IsNullOrWhiteSpace(snapshot.MatchedPhrase) ? snapshot.MatchedPhrase : "General";

            _calloutItem.RightLabel = snapshot != null && snapshot.HasAcceptedCallout ? "Active" : "None";
            _calloutItem.Description = calloutName;

            _priorityItem.RightLabel = snapshot != null ? snapshot.MatchedPriority.ToString() : "Unknown";
            _priorityItem.Description = snapshot != null
                ? "Current matched priority for this callout: " + snapshot.MatchedPriority + "."
                : "No matched priority is available yet.";

            _profileItem.RightLabel = snapshot != null && !string.IsNullOrWhiteSpace(snapshot.MatchedPhrase) ? "Matched" : "General";
            _profileItem.Description = snapshot != null
                ? "Matched phrase/profile: " + matchedProfile + "."
                : "No matched profile is available yet.";

            _providerItem.RightLabel = provider?.DisplayName ?? "None";
            _providerItem.Description = provider != null
                ? "Capabilities: " + provider.Capabilities
                : "No active provider is available.";

            // A missing tracker or config counts as 0, so the row reads '0/0' in that case.
            int activeResponders = Bootstrap.EntryPoint.ResponderTracker != null
                ? Bootstrap.EntryPoint.ResponderTracker.ActiveRequestedCount
                : 0;
            int maxResponders = Bootstrap.EntryPoint.Config != null
                ? Bootstrap.EntryPoint.Config.MaxActiveResponders
                : 0;
            _activeRespondersItem.RightLabel = activeResponders + "/" + maxResponders;
            _activeRespondersItem.Description = "Tracked active responders against the configured hard cap.";

            _queuedRequestsItem.RightLabel = _pendingRequests.Count.ToString();
            _queuedRequestsItem.Description = _pendingRequests.Count > 0
                ? "Queued manual requests will dispatch once distance and delay rules allow them."
                : "No manual requests are currently queued.";

            ResponseUnitKind selectedType = GetSelectedRequestType();
            _dispatchSelectedItem.RightLabel = selectedType.ToString();
            // Dispatch can only be selected while the snapshot reports an accepted callout.
            _dispatchSelectedItem.Enabled = snapshot != null && snapshot.HasAcceptedCallout;
            _dispatchSelectedItem.Description = "Dispatch " + selectedType + " using " + ((ManualRequestCode)_codeItem.Index).ToString() + ".";

            _clearQueueItem.Enabled = _pendingRequests.Count > 0;
            _clearQueueItem.RightLabel = _pendingRequests.Count > 0 ? _pendingRequests.Count.ToString() : "Empty";

            // Dismiss can only be selected when at least one tracked responder is active.
            _dismissAllItem.Enabled = activeResponders > 0;
            _dismissAllItem.RightLabel = activeResponders > 0 ? activeResponders.ToString() : "Empty";

            bool dispatchDebug = Bootstrap.EntryPoint.Config.DispatchDebug;
            // The snapshot text from BuildMenuSnapshot is shown only when DispatchDebug is on;
            // otherwise the row is disabled and its title shows that debug is off.
            _snapshotItem.Enabled = dispatchDebug;
            _snapshotItem.Text = dispatchDebug ? "Current Incident Snapshot" : "Current Incident Snapshot (Debug Off)";
            _snapshotItem.Description = dispatchDebug
                ? (snapshot?.BuildMenuSnapshot() ?? "No incident snapshot.")
                : "Enable Dispatch Debug to view the incident snapshot.";
        }
    }
}
