// Stand-in for LSPD First Response's Plugin base class (not the real library): the host creates each
// subclass on duty, calls Initialize, and calls Finally off duty.
namespace LSPD_First_Response.Mod.API
{
    public abstract class Plugin
    {
        public abstract void Initialize();

        public abstract void Finally();
    }
}
