/*
 * Reads this module's task privileges for the current agent through the Options base class and
 * exposes them as one shared instance. CreateInstance must run before Default is read, since
 * Default is null until then, and a second call replaces the instance.
 */
using Genesyslab.Desktop.Infrastructure.Configuration;

namespace Genesyslab.Desktop.Modules.PeltezaCallControl
{
    public class PeltezaCallControlOptions : Options
    {
        public static PeltezaCallControlOptions Default { get; private set; }

        private const string Privilege_CanUse_Str = "InteractionWorkspace.PeltezaCallControl.canUse";
        private const string Privilege_CanUseGenesysSIPEndpoint_Str = "InteractionWorkspace.SIP.UseSIPEndpoint";

        private PeltezaCallControlOptions(IConfigManager configManager):base(configManager)
        {
        }

        public static void CreateInstance(IConfigManager theConfigManager)
        {
            Default = new PeltezaCallControlOptions(theConfigManager);  
        }

        public bool CanUse()
        {
            // The Task indexer reports whether the agent holds the canUse task privilege.
            if (Task[Privilege_CanUse_Str])
            {
                return true;
            }

            return false;
        }

        public bool IsUsingGenesysSIPEndpoint()
        {
            // Reads the SIP endpoint task privilege the same way CanUse reads its own.
            if (Task[Privilege_CanUseGenesysSIPEndpoint_Str])
            {
                return true;
            }

            return false;
        }

    }
}
