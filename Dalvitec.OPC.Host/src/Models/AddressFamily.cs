/*
 * Names the two address families; values match the Windows socket codes.
 */
namespace Dalvitec.OPC.Host.Models
{
  internal enum AddressFamily
  {
    IPv4 = 2,
    IPv6 = 23,
  }
}
