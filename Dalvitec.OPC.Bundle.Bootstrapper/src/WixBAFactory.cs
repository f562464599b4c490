/*
 * Registers the factory through an assembly attribute so the managed host can create the
 * bootstrapper application. Construction errors go to the engine's log before rethrowing, since
 * the Serilog setup inside the constructor may be what failed.
 */
using System;
using WixToolset.Mba.Core;

[assembly: BootstrapperApplicationFactory(typeof(Dalvitec.OPC.Bundle.Bootstrapper.WixBAFactory))]

namespace Dalvitec.OPC.Bundle.Bootstrapper
{
    public class WixBAFactory : BaseBootstrapperApplicationFactory
    {
        protected override IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand bootstrapperCommand)
        {
            try
            {
                return new Bootstrapper(engine, bootstrapperCommand);
            }
            catch (Exception ex)
            {
                engine.Log(LogLevel.Error, ex.ToString());
                throw;
            }
        }
    }
}
