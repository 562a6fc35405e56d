namespace CalloutResponse.Core.Configuration
{
    /// <summary>
    /// How staged units are released; the names are saved in Config.ini.
    /// </summary>
    internal enum StagingReleaseMode
    {
        PromptRelease,
        SafetyRelease,
        StagedRollIn
    }
}
