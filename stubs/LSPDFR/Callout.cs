// Stand-in for LSPD First Response's callout object (not the real library): the members the plugin
// reads by reflection, holding what the host set when it accepted the callout.
using Rage;

namespace LSPD_First_Response.Mod.API
{
    internal sealed class Callout
    {
        internal string ScriptName { get; set; }

        public string FriendlyName { get; set; }

        public string CalloutMessage { get; set; }

        public string CalloutAdvisory { get; set; }

        public Vector3 CalloutPosition { get; set; }
    }
}
