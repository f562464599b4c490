/*
 * Lists the hypervisors an appliance can run on; UNKNOWN is the unset default.
 */
namespace Dalvitec.OPC.Configuration;

public enum ApplianceRuntimeType
{
    UNKNOWN = 0,
    HYPERV = 1,
    VIRTUALBOX = 2
}
