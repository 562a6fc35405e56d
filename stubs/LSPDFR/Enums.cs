// Stand-in for LSPD First Response's backup enums (not the real library): only the members the plugin names.
namespace LSPD_First_Response
{
    public enum EBackupUnitType
    {
        LocalUnit,
        SwatTeam,
        Ambulance,
        Firetruck,
        Coroner
    }

    public enum EBackupResponseType
    {
        Code2,
        Code3
    }
}
