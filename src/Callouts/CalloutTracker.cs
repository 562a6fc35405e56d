/*
 * Tracks the callout the player has accepted through the LSPD First Response API and exposes its
 * name, message texts and a dispatch position to callers. Event handlers subscribed in Start begin
 * and clear tracking. ForceRefresh polls the game and reconciles state, and after an acceptance a
 * background fiber re-reads details a few times. Details come through reflection: the callout
 * object from a non-public Functions method, strings from several candidate member names, and the
 * position from the CalloutInterface assembly's incident list or from the callout's own members.
 * The event handlers, the fiber and polling callers all share the same instance fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LSPD_First_Response.Mod.API;
using Rage;

namespace CalloutResponse.Core.Callouts
{
    internal sealed class CalloutTracker : IDisposable
    {
        /// <summary>
        /// Tried in this order, each first as a property and then as a field, and the first usable
        /// Vector3 wins; if both CalloutPosition and SpawnPoint hold values, CalloutPosition is
        /// returned.
        /// </summary>
        private static readonly string[] DirectPositionMemberNames =
        {
            "CalloutPosition",
            "CalloutLocation",
            "Location",
            "Position",
            "SpawnPoint",
            "MainSpawnPoint",
            "StartPosition",
            "ScenePosition",
            "TargetPosition"
        };
        /// <summary>
        /// How long ForceRefresh keeps tracked state after the last poll that saw a running
        /// callout; with the last positive poll at 10.0 s, a negative poll at 11.5 s keeps state
        /// and one at 13.1 s clears it.
        /// </summary>
        private static readonly TimeSpan LostCalloutGracePeriod = TimeSpan.FromSeconds(3);

        private LHandle _currentHandle;
        /// <summary>
        /// MinValue means no running callout has been seen since the last Clear, and the grace
        /// check treats it as expired.
        /// </summary>
        private DateTime _lastPositiveCalloutUtc = DateTime.MinValue;
        /// <summary>
        /// Reused when a later hydrate cannot read any position, so one failed read does not blank
        /// CurrentCalloutPosition.
        /// </summary>
        private Vector3? _lastKnownValidPosition;
        private int _noCalloutRefreshCount;
        /// <summary>
        /// Fixed when a handle starts being tracked; BuildSignature prefers it over the name so the
        /// signature stays the same while the name fields fill in.
        /// </summary>
        private string _stableCalloutSignature;

        public bool HasAcceptedCallout { get; private set; }

        public string CurrentCalloutName { get; private set; }

        public string CurrentFriendlyName { get; private set; }

        public string CurrentCalloutMessage { get; private set; }

        public string CurrentCalloutAdvisory { get; private set; }

        public Vector3? CurrentCalloutPosition { get; private set; }

        /// <summary>
        /// Until this runs, state changes only through ForceRefresh and TryGetDispatchPosition.
        /// </summary>
        public void Start()
        {
            Events.OnCalloutAccepted += Events_OnCalloutAccepted;
            Events.OnCalloutFinished += Events_OnCalloutFinished;
            Events.OnCalloutNotAccepted += Events_OnCalloutNotAccepted;
        }

        /// <summary>
        /// Detaches the same three handlers; a hydrate fiber already started keeps running until
        /// one of its checks fails or it reaches its last step.
        /// </summary>
        public void Dispose()
        {
            Events.OnCalloutAccepted -= Events_OnCalloutAccepted;
            Events.OnCalloutFinished -= Events_OnCalloutFinished;
            Events.OnCalloutNotAccepted -= Events_OnCalloutNotAccepted;
        }

        /// <summary>
        /// Reconciles tracked state with the game, which either clears it, keeps it unchanged
        /// within the grace period, or refreshes it from the current handle.
        /// </summary>
        public void ForceRefresh()
        {
            if (!Functions.IsCalloutRunning())
            {
                // Nothing is tracked, so Clear just resets any leftover descriptive values.
                if (!HasAcceptedCallout && _currentHandle == null)
                {
                    Clear();
                    return;
                }

                _noCalloutRefreshCount++;
                DateTime now = DateTime.UtcNow;
                // A callout seen running under 3 seconds ago is kept, so a single negative poll
                // right after a positive one does not wipe its details; if none was ever seen
                // (MinValue) or the period has passed, state is cleared.
                if (_lastPositiveCalloutUtc != DateTime.MinValue && now - _lastPositiveCalloutUtc < LostCalloutGracePeriod)
                {
                    return;
                }

                Clear();
                return;
            }

            _lastPositiveCalloutUtc = DateTime.UtcNow;
            _noCalloutRefreshCount = 0;

            // GetCurrentCallout can return null while a callout is running; the previously tracked
            // handle is then kept and re-read, and if there is none the method returns without
            // details.
            LHandle currentHandle = Functions.GetCurrentCallout();
            if (currentHandle != null)
            {
                // A different handle restarts tracking with a new signature; the text fields and
                // last position are not reset, so values the new callout does not provide remain
                // from before.
                if (!AreSameHandle(_currentHandle, currentHandle))
                {
                    BeginTrackingHandle(currentHandle);
                }
                else
                {
                    // Judged equal by AreSameHandle, so only the stored reference and the flag are
                    // refreshed.
                    _currentHandle = currentHandle;
                    HasAcceptedCallout = true;
                }
            }

            if (_currentHandle == null)
            {
                return;
            }

            HydrateFromHandle(_currentHandle);
        }

        public bool TryGetDispatchPosition(out Vector3 position)
        {
            // Polls first so the answer reflects the current game state; on false the out value is
            // Vector3.Zero.
            ForceRefresh();
            if (CurrentCalloutPosition.HasValue)
            {
                position = CurrentCalloutPosition.Value;
                return true;
            }

            position = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Joins the non-blank values with " | " in a fixed order; with name "Robbery", message
        /// "Shots fired" and the others null, the result is "Robbery | Shots fired", and with none
        /// it is an empty string.
        /// </summary>
        public string BuildSourceText()
        {
            return string.Join(" | ", new[]
            {
                CurrentCalloutName,
                CurrentFriendlyName,
                CurrentCalloutMessage,
                CurrentCalloutAdvisory
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        /// <summary>
        /// Prefers the handle signature, then the callout name, then the accepted flag;
        /// BeginTrackingHandle always stores a non-blank signature, so the later branches apply
        /// only while that field is null.
        /// </summary>
        public string BuildSignature()
        {
            if (!string.IsNullOrWhiteSpace(_stableCalloutSignature))
            {
                return _stableCalloutSignature;
            }

            if (!string.IsNullOrWhiteSpace(CurrentCalloutName))
            {
                return "name:" + CurrentCalloutName;
            }

            return HasAcceptedCallout ? "accepted-callout" : "no-callout";
        }

        /// <summary>
        /// Tracking starts immediately, and the fiber then re-reads details about 0.25 s, 1.0 s and
        /// 2.5 s after acceptance; each step stops if another handle is tracked or state was
        /// cleared, and later reads replace earlier values only with non-blank ones.
        /// </summary>
        private void Events_OnCalloutAccepted(LHandle handle)
        {
            BeginTrackingHandle(handle);

            GameFiber.StartNew(() =>
            {
                GameFiber.Sleep(250);
                if (!AreSameHandle(_currentHandle, handle) || !HasAcceptedCallout)
                {
                    return;
                }

                HydrateFromHandle(handle);

                GameFiber.Sleep(750);
                if (!AreSameHandle(_currentHandle, handle) || !HasAcceptedCallout)
                {
                    return;
                }

                HydrateFromHandle(handle);

                GameFiber.Sleep(1500);
                if (!AreSameHandle(_currentHandle, handle) || !HasAcceptedCallout)
                {
                    return;
                }

                HydrateFromHandle(handle);
            }, "CalloutResponse.CalloutAcceptedHydrate");
        }

        /// <summary>
        /// Clears only when the finished callout is the tracked one or nothing is tracked, so a
        /// finish event for another handle leaves state alone.
        /// </summary>
        private void Events_OnCalloutFinished(LHandle handle)
        {
            if (_currentHandle == null || AreSameHandle(_currentHandle, handle))
            {
                Clear();
            }
        }

        /// <summary>
        /// Uses the same matching rule as the finish handler for a callout that was offered but not
        /// taken.
        /// </summary>
        private void Events_OnCalloutNotAccepted(LHandle handle)
        {
            if (_currentHandle == null || AreSameHandle(_currentHandle, handle))
            {
                Clear();
            }
        }

        /// <summary>
        /// Each string property is overwritten only by a non-blank reading, so a failed read keeps
        /// the previous value. The position comes from CalloutInterface first, then from the
        /// callout's own members, then from the last known position.
        /// </summary>
        private void HydrateFromHandle(LHandle handle)
        {
            object callout = TryExtractCallout(handle);

            string bareCalloutName = SafeReadCalloutName(handle);
            if (!string.IsNullOrWhiteSpace(bareCalloutName))
            {
                CurrentCalloutName = bareCalloutName;
            }

            // Candidates are tried in order; if FriendlyName is blank and DisplayName is set,
            // DisplayName is used.
            string friendlyName = ReadStringCandidate(callout, "FriendlyName", "DisplayName", "Name");
            if (!string.IsNullOrWhiteSpace(friendlyName))
            {
                CurrentFriendlyName = friendlyName;
            }

            string message = ReadStringCandidate(callout, "CalloutMessage", "Message", "ShortMessage");
            if (!string.IsNullOrWhiteSpace(message))
            {
                CurrentCalloutMessage = message;
            }

            string advisory = ReadStringCandidate(callout, "CalloutAdvisory", "Advisory", "Description");
            if (!string.IsNullOrWhiteSpace(advisory))
            {
                CurrentCalloutAdvisory = advisory;
            }

            Vector3 position;
            // The CalloutInterface search matches on CurrentFriendlyName and CurrentCalloutName,
            // so the string reads above must run first for this pass's names to be used.
            if (TryReadCalloutInterfacePosition(out position) ||
                TryReadDirectCalloutPosition(callout, out position))
            {
                CurrentCalloutPosition = position;
                _lastKnownValidPosition = position;
            }
            else if (_lastKnownValidPosition.HasValue)
            {
                CurrentCalloutPosition = _lastKnownValidPosition;
            }
        }

        /// <summary>
        /// Sets only handle-related state; descriptive text and positions are left for
        /// HydrateFromHandle to overwrite.
        /// </summary>
        private void BeginTrackingHandle(LHandle handle)
        {
            _currentHandle = handle;
            HasAcceptedCallout = true;
            _noCalloutRefreshCount = 0;
            _lastPositiveCalloutUtc = DateTime.UtcNow;
            _stableCalloutSignature = BuildStableHandleSignature(handle);
        }

        /// <summary>
        /// Resets every tracked field, after which BuildSignature returns "no-callout" and
        /// BuildSourceText returns an empty string.
        /// </summary>
        private void Clear()
        {
            HasAcceptedCallout = false;
            _currentHandle = null;
            CurrentCalloutName = null;
            CurrentFriendlyName = null;
            CurrentCalloutMessage = null;
            CurrentCalloutAdvisory = null;
            CurrentCalloutPosition = null;
            _lastKnownValidPosition = null;
            _noCalloutRefreshCount = 0;
            _lastPositiveCalloutUtc = DateTime.MinValue;
            _stableCalloutSignature = null;
        }

        /// <summary>
        /// Follows CalloutInterface.Instance, then the private terminal field,
        /// IncidentViewController, Model and Items by reflection; any missing link returns false
        /// with Vector3.Zero.
        /// </summary>
        private bool TryReadCalloutInterfacePosition(out Vector3 position)
        {
            position = Vector3.Zero;

            try
            {
                Assembly calloutInterfaceAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(assembly => assembly.GetName().Name.Equals("CalloutInterface", StringComparison.OrdinalIgnoreCase));
                if (calloutInterfaceAssembly == null)
                {
                    return false;
                }

                Type calloutInterfaceType = calloutInterfaceAssembly.GetType("CalloutInterface.CalloutInterface", false);
                if (calloutInterfaceType == null)
                {
                    return false;
                }

                PropertyInfo instanceProperty = calloutInterfaceType.GetProperty("Instance",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object calloutInterfaceInstance = instanceProperty?.GetValue(null, null);
                if (calloutInterfaceInstance == null)
                {
                    return false;
                }

                FieldInfo terminalField = calloutInterfaceType.GetField("terminal",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                object terminal = terminalField?.GetValue(calloutInterfaceInstance);
                if (terminal == null)
                {
                    return false;
                }

                PropertyInfo incidentViewControllerProperty = terminal.GetType().GetProperty("IncidentViewController",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object incidentViewController = incidentViewControllerProperty?.GetValue(terminal, null);
                if (incidentViewController == null)
                {
                    return false;
                }

                // Looks on the runtime type first, then walks the base types for a private member
                // declared there.
                object incidentViewControllerModel = ReadMemberValue(incidentViewController, "Model");
                if (incidentViewControllerModel == null)
                {
                    incidentViewControllerModel = ReadBaseMemberValue(incidentViewController, "Model");
                }
                if (incidentViewControllerModel == null)
                {
                    return false;
                }

                IEnumerable incidentItems = ReadMemberValue(incidentViewControllerModel, "Items") as IEnumerable;
                if (incidentItems == null)
                {
                    return false;
                }

                // Names as read by the current hydrate; null or blank entries never match.
                string[] nameCandidates = new[]
                {
                    CurrentFriendlyName,
                    CurrentCalloutName
                };

                List<object> exactMatches = new List<object>();
                List<object> fallbackMatches = new List<object>();

                foreach (object incident in incidentItems)
                {
                    if (incident == null)
                    {
                        continue;
                    }

                    object calloutInstance = ReadMemberValue(incident, "Callout");
                    if (calloutInstance == null)
                    {
                        continue;
                    }

                    string incidentFriendlyName = ReadMemberValue(incident, "FriendlyName") as string;
                    string incidentStatus = ReadMemberValue(incident, "Status")?.ToString();

                    // Only incidents whose Status text is Accepted or Active, ignoring case, are
                    // considered.
                    bool activeIncident =
                        string.Equals(incidentStatus, "Accepted", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(incidentStatus, "Active", StringComparison.OrdinalIgnoreCase);

                    if (!activeIncident)
                    {
                        continue;
                    }

                    // Every active incident is a fallback, and name matches are also added to
                    // exactMatches, so the loop below tries matches first and then all active
                    // incidents in list order. With active items A named "Pursuit" and B named
                    // "Robbery" and the current name "Robbery", the order is B, A, B.
                    fallbackMatches.Add(incident);

                    bool exactMatch = nameCandidates.Any(name =>
                        !string.IsNullOrWhiteSpace(name) &&
                        string.Equals(name, incidentFriendlyName, StringComparison.OrdinalIgnoreCase));

                    if (exactMatch)
                    {
                        exactMatches.Add(incident);
                    }
                }

                foreach (object incident in exactMatches.Concat(fallbackMatches))
                {
                    object calloutInstance = ReadMemberValue(incident, "Callout");
                    if (calloutInstance == null)
                    {
                        continue;
                    }

                    // The first incident whose callout yields a usable position wins.
                    if (TryReadDirectCalloutPosition(calloutInstance, out position))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Reached when no incident gave a position or when the catch above swallowed a
            // reflection exception.
            position = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// A null callout, which TryExtractCallout returns on failure, yields false with
        /// Vector3.Zero.
        /// </summary>
        private static bool TryReadDirectCalloutPosition(object callout, out Vector3 position)
        {
            if (callout != null)
            {
                foreach (string memberName in DirectPositionMemberNames)
                {
                    if (TryReadVector3Property(callout, memberName, out position))
                    {
                        return true;
                    }

                    if (TryReadVector3Field(callout, memberName, out position))
                    {
                        return true;
                    }
                }
            }

            position = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Exceptions from GetCalloutName become null, so HydrateFromHandle keeps the previous
        /// name.
        /// </summary>
        private static string SafeReadCalloutName(LHandle handle)
        {
            try
            {
                return Functions.GetCalloutName(handle);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// For each name it tries the property and then the field and returns the first non-blank
        /// string; values of other types count as absent because of the as-string cast.
        /// </summary>
        private static string ReadStringCandidate(object instance, params string[] memberNames)
        {
            if (instance == null)
            {
                return null;
            }

            foreach (string memberName in memberNames)
            {
                string value = ReadStringProperty(instance, memberName);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }

                value = ReadStringField(instance, memberName);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }

        private static string ReadStringProperty(object instance, string propertyName)
        {
            try
            {
                PropertyInfo property = instance.GetType().GetProperty(propertyName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return property?.GetValue(instance, null) as string;
            }
            catch
            {
                return null;
            }
        }

        private static string ReadStringField(object instance, string fieldName)
        {
            try
            {
                FieldInfo field = instance.GetType().GetField(fieldName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return field?.GetValue(instance) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a non-indexed property of that name on the runtime type, else a field; if the
        /// property lookup throws, for example on an ambiguous name, the field is still tried.
        /// </summary>
        private static object ReadMemberValue(object instance, string memberName)
        {
            if (instance == null)
            {
                return null;
            }

            try
            {
                PropertyInfo property = instance.GetType().GetProperty(memberName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Indexers are skipped because GetValue with a null index list cannot read them.
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property.GetValue(instance, null);
                }
            }
            catch
            {
            }

            try
            {
                FieldInfo field = instance.GetType().GetField(memberName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Starts at the base type because private members declared on a base class are not
        /// returned by lookups on the derived type.
        /// </summary>
        private static object ReadBaseMemberValue(object instance, string memberName)
        {
            if (instance == null)
            {
                return null;
            }

            // The nearest base type that has a matching member supplies the value, and the walk
            // ends at System.Object.
            Type currentType = instance.GetType().BaseType;
            while (currentType != null)
            {
                try
                {
                    PropertyInfo property = currentType.GetProperty(memberName,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (property != null && property.GetIndexParameters().Length == 0)
                    {
                        return property.GetValue(instance, null);
                    }
                }
                catch
                {
                }

                try
                {
                    FieldInfo field = currentType.GetField(memberName,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null)
                    {
                        return field.GetValue(instance);
                    }
                }
                catch
                {
                }

                currentType = currentType.BaseType;
            }

            return null;
        }

        private static bool TryReadVector3Property(object instance, string propertyName, out Vector3 position)
        {
            try
            {
                PropertyInfo property = instance.GetType().GetProperty(propertyName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object value = property?.GetValue(instance, null);
                return TryConvertToVector3(value, out position);
            }
            catch
            {
                position = Vector3.Zero;
                return false;
            }
        }

        private static bool TryReadVector3Field(object instance, string fieldName, out Vector3 position)
        {
            try
            {
                FieldInfo field = instance.GetType().GetField(fieldName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                object value = field?.GetValue(instance);
                return TryConvertToVector3(value, out position);
            }
            catch
            {
                position = Vector3.Zero;
                return false;
            }
        }

        /// <summary>
        /// Only a boxed Vector3 is accepted; other value types and null give false.
        /// </summary>
        private static bool TryConvertToVector3(object value, out Vector3 position)
        {
            if (value is Vector3)
            {
                position = (Vector3)value;
                if (IsUsablePosition(position))
                {
                    return true;
                }
            }

            position = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Rejects any NaN component and the exact origin; (0,0,0) gives false and (0,0,1) gives
        /// true.
        /// </summary>
        private static bool IsUsablePosition(Vector3 vector)
        {
            if (float.IsNaN(vector.X) || float.IsNaN(vector.Y) || float.IsNaN(vector.Z))
            {
                return false;
            }

            return vector != Vector3.Zero;
        }

        /// <summary>
        /// Calls the non-public static GetCalloutFromHandle on Functions; if it does not exist or
        /// throws, null is returned, and the string and direct-position reads then return nothing.
        /// </summary>
        private static object TryExtractCallout(LHandle handle)
        {
            try
            {
                MethodInfo method = typeof(Functions).GetMethod("GetCalloutFromHandle",
                    BindingFlags.Static | BindingFlags.NonPublic);
                return method?.Invoke(null, new object[] { handle });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Two nulls count as the same through ReferenceEquals and one null does not; otherwise
        /// Equals or a case-insensitive match of the ToString texts decides.
        /// </summary>
        private static bool AreSameHandle(LHandle left, LHandle right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null)
            {
                return false;
            }

            return left.Equals(right) || string.Equals(left.ToString(), right.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the handle's ToString text, falling back to the hash code; a blank text with hash
        /// 42 gives "handle:42".
        /// </summary>
        private static string BuildStableHandleSignature(LHandle handle)
        {
            if (handle == null)
            {
                return "no-handle";
            }

            string handleText = handle.ToString();
            return string.IsNullOrWhiteSpace(handleText) ? "handle:" + handle.GetHashCode() : "handle:" + handleText;
        }
    }
}
