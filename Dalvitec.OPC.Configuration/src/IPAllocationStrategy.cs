/*
 * Chooses DHCP or static addressing; DHCP is the zero default.
 */
namespace Dalvitec.OPC.Configuration;

public enum IPAllocationStrategy
{
    DHCP = 0,
    STATIC = 1
}
