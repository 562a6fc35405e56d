/*
 * Keeps a running total of backup requests, a count for each unit kind and the last provider name,
 * and renders them as a one-line summary. Registering always increments both counts. Unregistering
 * only acts when the kind has a positive count, and it removes a kind's entry once it reaches
 * zero. The one-argument overloads pass the current provider name back in, so they never change
 * it.
 */
using System.Collections.Generic;
using CalloutResponse.Core.Providers;

namespace CalloutResponse.Core.Responders
{
    internal sealed class ResponderTracker
    {
        private readonly Dictionary<ResponseUnitKind, int> _counts = new Dictionary<ResponseUnitKind, int>();

        public int ActiveRequestedCount { get; private set; }
        public string LastProviderUsed { get; private set; } = "None";

        public void RegisterRequest(ResponseUnitKind unitKind)
        {
            RegisterRequest(unitKind, LastProviderUsed);
        }

        public void RegisterRequest(ResponseUnitKind unitKind, string providerName)
        {
            ActiveRequestedCount++;
            // A blank provider name keeps the earlier one.
            LastProviderUsed = string.IsNullOrWhiteSpace(providerName) ? LastProviderUsed : providerName;
            _counts.TryGetValue(unitKind, out var current);
            _counts[unitKind] = current + 1;
        }

        public void UnregisterRequest(ResponseUnitKind unitKind)
        {
            UnregisterRequest(unitKind, LastProviderUsed);
        }

        public void UnregisterRequest(ResponseUnitKind unitKind, string providerName)
        {
            // For an unknown kind, nothing changes, including the total and the provider name.
            if (!_counts.TryGetValue(unitKind, out var current) || current <= 0) return;

            current--;
            if (current <= 0)
            {
                _counts.Remove(unitKind);
            }
            else
            {
                _counts[unitKind] = current;
            }

            if (ActiveRequestedCount > 0) ActiveRequestedCount--;
            if (!string.IsNullOrWhiteSpace(providerName)) LastProviderUsed = providerName;
        }

        public void Clear()
        {
            ActiveRequestedCount = 0;
            LastProviderUsed = "None";
            _counts.Clear();
        }

        public string BuildSummary()
        {
            if (ActiveRequestedCount <= 0) return "0";
            var parts = new List<string>();
            foreach (var entry in _counts)
            {
                parts.Add($"{entry.Key}:{entry.Value}");
            }
            // With two requests of one kind and one of another, this reads like "3 via <provider>
            // (<kind>:2, <kind>:1)".
            return $"{ActiveRequestedCount} via {LastProviderUsed} ({string.Join(", ", parts)})";
        }
    }
}
