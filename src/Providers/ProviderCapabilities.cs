/*
 * Flags for which request kinds and actions a backup provider supports. Default builds a new
 * instance on each call, so callers can change it without affecting others.
 */
namespace CalloutResponse.Core.Providers
{
    public sealed class ProviderCapabilities
    {
        public static ProviderCapabilities Default => new ProviderCapabilities();

        public bool SupportsExactLocation { get; set; }

        public bool SupportsPatrol { get; set; } = true;

        public bool SupportsSwat { get; set; } = true;

        public bool SupportsAmbulance { get; set; } = true;

        public bool SupportsFiretruck { get; set; } = true;

        public bool SupportsCoroner { get; set; }

        public bool SupportsDismissAll { get; set; } = true;

        /// <summary>
        /// Produces a one-line summary of all seven flags in declaration order.
        /// </summary>
        public override string ToString()
        {
            return $"Exact={SupportsExactLocation}, Patrol={SupportsPatrol}, SWAT={SupportsSwat}, Ambulance={SupportsAmbulance}, Fire={SupportsFiretruck}, Coroner={SupportsCoroner}, Dismiss={SupportsDismissAll}";
        }
    }
}
