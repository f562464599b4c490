/*
 * Single-method contract that detects and returns an appliance runtime.
 */
namespace Dalvitec.OPC.Appliance.Contracts;

public interface IRuntimeDetector
{
    IApplianceRuntime Detect();
}
