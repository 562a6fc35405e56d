/*
 * Holds a plain description of one backup unit: its labels, provider and kind, plus the vehicle
 * and officer peds behind it. The computed properties rely on Rage's implicit entity-to-bool
 * check, so invalid entities count as absent and a null officer list gives false and 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rage;

namespace CalloutResponse.Core.Providers
{
    public sealed class ManagedBackupUnitSnapshot
    {
        public string UnitId { get; set; }
        public string DisplayName { get; set; }
        public string UnitTypeLabel { get; set; }
        public string ProviderName { get; set; }
        public ProviderKind ProviderKind { get; set; }
        public ResponseUnitKind UnitKind { get; set; }
        public Vehicle Vehicle { get; set; }
        public IReadOnlyList<Ped> Officers { get; set; } = Array.Empty<Ped>();
        public bool HasVehicle => Vehicle;
        public bool HasOfficers => Officers != null && Officers.Any(ped => ped);
        public int ActiveOfficerCount => Officers == null ? 0 : Officers.Count(ped => ped);
    }
}
