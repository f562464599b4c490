/*
 * Holds a server feature's name and install state, which may be missing.
 */
namespace Dalvitec.OPC.Appliance.Models
{
    internal class ServerFeature
    {
        internal enum FeatureState
        {
            Available,
            Installed
        }

        public string Name { get; set; }

        public FeatureState? InstallState { get; set; }
    }
}
