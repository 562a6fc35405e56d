// Stand-in for LSPD First Response's Events class (not the real library): the three callout events,
// raised by the host controls.
using System;
using Rage;

namespace LSPD_First_Response.Mod.API
{
    public static class Events
    {
        public static event Action<LHandle> OnCalloutAccepted;

        public static event Action<LHandle> OnCalloutFinished;

        public static event Action<LHandle> OnCalloutNotAccepted;

        internal static void RaiseCalloutAccepted(LHandle handle)
        {
            Raise(OnCalloutAccepted, handle, "OnCalloutAccepted");
        }

        internal static void RaiseCalloutFinished(LHandle handle)
        {
            Raise(OnCalloutFinished, handle, "OnCalloutFinished");
        }

        internal static void RaiseCalloutNotAccepted(LHandle handle)
        {
            Raise(OnCalloutNotAccepted, handle, "OnCalloutNotAccepted");
        }

        private static void Raise(Action<LHandle> handlers, LHandle handle, string name)
        {
            if (handlers == null)
            {
                return;
            }

            foreach (Action<LHandle> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(handle);
                }
                catch (Exception ex)
                {
                    RageHost.Print("host", name + " handler threw: " + ex);
                }
            }
        }
    }
}
