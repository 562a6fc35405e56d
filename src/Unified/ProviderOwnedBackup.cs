namespace CalloutResponse.Core.Unified
{
    /// <summary>
    /// A provider whose plugin has a backup manager of its own that can be opened.
    /// </summary>
    public interface IExternalBackupManagerProvider
    {
        bool SupportsExternalBackupManager { get; }

        bool TryOpenExternalBackupManager(out string statusMessage);
    }

    /// <summary>
    /// A provider whose units are owned and tracked by its plugin rather than by Callout Response.
    /// </summary>
    public interface IProviderOwnedBackupStatusProvider
    {
        int GetProviderOwnedUnitCount();

        string GetProviderOwnedUnitSummary();
    }
}
