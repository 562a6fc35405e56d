// Stand-in for LSPD First Response's LHandle (not the real library): an opaque handle compared by
// reference; its text carries a number unique to the handle.
using System.Threading;

namespace LSPD_First_Response.Mod.API
{
    public class LHandle
    {
        private static int _lastId;
        private readonly int _id = Interlocked.Increment(ref _lastId);

        public override string ToString()
        {
            return "LHandle#" + _id;
        }
    }
}
