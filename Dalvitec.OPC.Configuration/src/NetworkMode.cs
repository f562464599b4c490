/*
 * Ways the appliance can attach to the network; UNKNOWN is the zero value.
 */
namespace Dalvitec.OPC.Configuration;

public enum NetworkMode
{
    UNKNOWN = 0,
    HOST_ONLY = 1,
    BRIDGED = 2,
    NAT = 3
}
