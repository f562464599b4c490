/*
 * Disposable factory that detects or creates runtimes by type and exposes a Runtime property.
 */
using Dalvitec.OPC.Configuration;

namespace Dalvitec.OPC.Appliance.Contracts;

public interface IApplianceRuntimeFactory : IDisposable
{
    IApplianceRuntime Runtime { get; }

    IApplianceRuntime Detect();
    IApplianceRuntime Create(ApplianceRuntimeType runtimeType);
}
