/*
 * Exposes the five registry root hives as keys that callers reach through an interface.
 */
using Microsoft.Win32;

namespace Dalvitec.OPC.Registry.Contracts;

public interface IRegistryAccessor
{
    IRegistryAccessorKey CurrentUser { get; }
    IRegistryAccessorKey LocalMachine { get; }
    IRegistryAccessorKey Users { get; }
    IRegistryAccessorKey PerformanceData { get; }
    IRegistryAccessorKey CurrentConfig { get; }
}
