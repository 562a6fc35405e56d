using System.Collections.Generic;
using Rage;

namespace CalloutResponse.Core.Providers
{
    /// <summary>
    /// A source of backup units: LSPDFR itself or an optional backup plugin.
    /// </summary>
    public interface IBackupProvider
    {
        ProviderKind Kind { get; }

        string DisplayName { get; }

        bool IsAvailable { get; }

        ProviderCapabilities Capabilities { get; }

        bool Initialize();

        bool RequestUnit(Vector3 targetPosition, ResponseUnitKind unitKind, ManualRequestCode responseCode, out string statusMessage);

        bool DismissAll(out string statusMessage);
    }

    /// <summary>
    /// Ticked by the main loop every frame to look after the units a provider has sent.
    /// </summary>
    public interface IBackupUnitRuntimeProvider
    {
        void TickManagedUnits();
    }

    public interface IBackupUnitManagerProvider
    {
        IReadOnlyList<ManagedBackupUnitSnapshot> GetManagedUnits();

        bool TryIssueUnitCommand(string unitId, ManagedBackupUnitCommand command, out string statusMessage);

        bool TryDismissUnit(string unitId, out string statusMessage);
    }

    public interface IBackupTransportProvider
    {
        bool SupportsTransportRequests { get; }

        bool TryRequestTransport(string unitId, out string statusMessage);
    }
}
