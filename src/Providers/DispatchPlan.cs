/*
 * Value types that describe a dispatch decision. A DispatchPlan pairs a priority tier with a list
 * of unit requests and an explanation, and each DispatchUnitRequest names a unit kind, a response
 * code and a reason.
 */
using System;
using System.Collections.Generic;

namespace CalloutResponse.Core.Providers
{
    internal sealed class DispatchUnitRequest
    {
        public DispatchUnitRequest(ResponseUnitKind unitKind, ManualRequestCode responseCode, string reason)
        {
            UnitKind = unitKind;
            ResponseCode = responseCode;
            // A null reason becomes an empty string, so callers can show it without a null check.
            Reason = reason ?? string.Empty;
        }

        public ResponseUnitKind UnitKind { get; }

        public ManualRequestCode ResponseCode { get; }

        public string Reason { get; }
    }

    internal sealed class DispatchPlan
    {
        public DispatchPlan(PriorityTier priority, IReadOnlyList<DispatchUnitRequest> requests, string explanation)
        {
            Priority = priority;
            // A null list becomes an empty array, so TotalUnits and HasUnits never throw.
            Requests = requests ?? Array.Empty<DispatchUnitRequest>();
            Explanation = explanation ?? string.Empty;
        }

        public PriorityTier Priority { get; }

        public IReadOnlyList<DispatchUnitRequest> Requests { get; }

        public string Explanation { get; }

        public int TotalUnits => Requests.Count;

        public bool HasUnits => Requests.Count > 0;
    }
}
