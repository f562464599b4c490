/*
 * Holds one interface address and its family, as read from Get-NetIPAddress output.
 */
namespace Dalvitec.OPC.Host.Models
{
  internal class AdapterIPAddress
  {
    public string IPAddress { get; set; }
    public AddressFamily AddressFamily { get; set; }
  }
}
