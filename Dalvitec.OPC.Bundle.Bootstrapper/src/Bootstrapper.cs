/*
 * Acts as the managed bootstrapper application the installer engine starts. The constructor sets
 * up logging and crash reporting first. Run builds the service container and passes the command's
 * launch action to one display handler, chosen by the display mode.
 */
using Dalvitec.OPC.Bundle.Bootstrapper.DependencyInjection;
using Dalvitec.OPC.Bundle.Bootstrapper.DisplayHandlers;

using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows.Threading;
using WixToolset.Mba.Core;

namespace Dalvitec.OPC.Bundle.Bootstrapper
{
    public class Bootstrapper : BootstrapperApplication
    {
        public Bootstrapper(IEngine engine, IBootstrapperCommand command)
            : base(engine) {
            CrashHandler.Configure(this);
            this.Command = command;
        }

        public IEngine Engine => this.engine;
        public IBootstrapperCommand Command { get; }
        private IServiceProvider Services { get; set; }

        protected override void Run()
        {
            // The container must exist before any handler is resolved. The dispatcher captured
            // here belongs to the thread the engine calls Run on.
            this.Services = ServiceContainer.Configure(this, Dispatcher.CurrentDispatcher);
            
            switch (this.Command.Display)
            {
                case Display.None:
                    this.Services.GetRequiredService<NoneDisplayHandler>().Handle(this.Command.Action);

                break;
                case Display.Embedded:

                    this.Services.GetRequiredService<EmbeddedDisplayHandler>().Handle(this.Command.Action);

                break;
                // Any other display mode, such as Full or Passive, falls through to the full
                // wizard handler.
                default:

                    this.Services.GetRequiredService<FullDisplayHandler>().Handle(this.Command.Action);

                break;
            }
        }
    }
}
