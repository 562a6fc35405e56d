namespace CalloutResponse.Core.Providers
{
    /// <summary>
    /// Unit kinds in readout order: the lead unit named in a dispatch readout is the lowest kind sent.
    /// </summary>
    public enum ResponseUnitKind
    {
        Patrol,
        StatePatrol,
        Swat,
        Ambulance,
        Firetruck,
        Coroner
    }

    /// <summary>
    /// Cast from the manual menu's list index and compared by value, so Code3 is the most urgent.
    /// </summary>
    public enum ManualRequestCode
    {
        Code1 = 0,
        Code2 = 1,
        Code3 = 2
    }

    /// <summary>
    /// The names are written to and parsed from ResponseProfiles.xml.
    /// </summary>
    internal enum PriorityTier
    {
        Unknown,
        NoPriority,
        Low,
        Medium,
        High
    }

    /// <summary>
    /// Cast from the config menu's list index; the names are saved in Config.ini.
    /// </summary>
    public enum ProviderKind
    {
        Auto = 0,
        NativeLspdfr = 1,
        PolicingRedefined = 2,
        UltimateBackup = 3
    }

    public enum ManagedBackupUnitCommand
    {
        FollowPlayer,
        HoldPosition,
        ArrestSuspect,
        SearchVehicle,
        SearchSuspect,
        EnterVehicle,
        LeaveVehicle,
        TransportArrestee,
        DeploySpikeStripQuick,
        DeploySpikeStripManual,
        AssignPerimeterVehicle,
        AssignPerimeterOnFoot,
        ReleaseTacticalRole
    }

    internal enum TacticalRoleType
    {
        SpikeStrip,
        PerimeterVehicle,
        PerimeterOnFoot
    }
}
