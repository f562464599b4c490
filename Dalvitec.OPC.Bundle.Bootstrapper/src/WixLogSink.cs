/*
 * Serilog sink that renders each event with the configured formatter and writes it to the
 * installer engine's log at a matching engine level.
 */
using Serilog.Events;
using Serilog.Formatting;

using System.IO;

using WixLogLevel = WixToolset.Mba.Core.LogLevel;

namespace Dalvitec.OPC.Bundle.Bootstrapper
{
    using Serilog.Core;

    public class WixLogSink : ILogEventSink
    {
        private readonly Bootstrapper bootstrapper;
        private readonly ITextFormatter textFormatter;

        public WixLogSink(Bootstrapper bootstrapper, ITextFormatter textFormatter)
        {
            this.bootstrapper = bootstrapper;
            this.textFormatter = textFormatter;
        }
        
        public void Emit(LogEvent logEvent)
        {
            // Warning, Error and Fatal all map to the engine's Error level, Verbose and Debug keep
            // their own levels, and Information or anything unlisted becomes Standard.
            var logLevel = logEvent.Level switch
            {
                LogEventLevel.Information => WixLogLevel.Standard,
                LogEventLevel.Warning => WixLogLevel.Error,
                LogEventLevel.Verbose => WixLogLevel.Verbose,
                LogEventLevel.Fatal => WixLogLevel.Error,
                LogEventLevel.Error => WixLogLevel.Error,
                LogEventLevel.Debug => WixLogLevel.Debug,
                _ => WixLogLevel.Standard
            };

            using var writer = new StringWriter();
            this.textFormatter.Format(logEvent, writer);
            // TrimEnd drops the trailing newline the output template leaves when there is no
            // exception, since each engine log call is its own entry.
            this.bootstrapper.Engine.Log(logLevel, writer.ToString().TrimEnd());
        }
    }
}
