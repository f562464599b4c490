/*
 * Holds one Get-NetRoute row; the strings default to empty, not null.
 */
namespace Dalvitec.OPC.Host.Models
{
  internal class NetRoute
  {
    public string DestinationPrefix { get; set; } = string.Empty;
    public string NextHop { get; set; } = string.Empty;
    public int InterfaceIndex { get; set; }
  }
}
