/*
 * Implements the hive accessor over Microsoft.Win32.Registry, handing out a wrapper around the
 * matching static root key.
 */
using Dalvitec.OPC.Registry.Contracts;

namespace Dalvitec.OPC.ProductDetection;

public class RegistryAccessor : IRegistryAccessor
{
    /// <summary>
    /// Each read of a property creates a new wrapper, so two reads return distinct objects that
    /// hold the same static key, and disposing either one disposes that key.
    /// </summary>
    public IRegistryAccessorKey CurrentUser => new RegistryAccessorKey(Microsoft.Win32.Registry.CurrentUser);
    public IRegistryAccessorKey LocalMachine => new RegistryAccessorKey(Microsoft.Win32.Registry.LocalMachine);
    public IRegistryAccessorKey Users => new RegistryAccessorKey(Microsoft.Win32.Registry.Users);
    public IRegistryAccessorKey PerformanceData => new RegistryAccessorKey(Microsoft.Win32.Registry.PerformanceData);
    public IRegistryAccessorKey CurrentConfig => new RegistryAccessorKey(Microsoft.Win32.Registry.CurrentConfig);
}
