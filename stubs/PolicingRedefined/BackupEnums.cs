// Stand-in for Policing Redefined's backup enums (not the real plugin): the unit kinds and
// response codes its BackupAPI takes.
namespace PolicingRedefined.Backup.Entities
{
    public enum EBackupUnit
    {
        LocalPatrol,
        StatePatrol,
        NooseSWAT,
        Ambulance,
        FireDepartment,
        Coroner
    }

    public enum EBackupResponseCode
    {
        Code1,
        Code2,
        Code3
    }
}
