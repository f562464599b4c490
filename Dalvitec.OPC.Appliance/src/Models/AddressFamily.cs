/*
 * Internal address families with explicit values, so integer casts map by value.
 */
namespace Dalvitec.OPC.Appliance.Models;

internal enum AddressFamily
{
    IPv4 = 2,
    IPv6 = 23
}
