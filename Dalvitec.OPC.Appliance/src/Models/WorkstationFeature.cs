/*
 * Holds an optional workstation feature by name together with its state, which is one of seven
 * values and may be missing.
 */
namespace Dalvitec.OPC.Appliance.Models
{
    internal class WorkstationFeature
    {
        internal enum FeatureState
        {
            Disabled,
            DisablePending,
            Enabled,
            EnablePending,
            Superseded,
            PartiallyInstalled,

            DisabledWithPayloadRemoved
        }

        public string FeatureName { get; set; }

        public FeatureState? State { get; set; }
    }
}
