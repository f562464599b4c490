/*
 * Sets the process-wide Serilog logger so events go both to Sentry and, through the bootstrapper,
 * into the engine's own log. Each event is tagged with user, machine, thread and process details.
 * Any unhandled exception in the app domain is also recorded as a fatal log entry.
 */
using Dalvitec.OPC.Bundle.Bootstrapper.DependencyInjection.Extensions;

using Sentry.Serilog;

using Serilog;
using Serilog.Events;

using System;

using WixToolset.Mba.Core;

namespace Dalvitec.OPC.Bundle.Bootstrapper
{
    internal class CrashHandler
    {
        private const string SENTRY_DSN = "https://examplePublicKey@o0.ingest.sentry.io/0";

        /// <summary>
        /// Replaces the static Log.Logger, so it has to run before anything logs; the bootstrapper
        /// calls it first in its constructor.
        /// </summary>
        public static void Configure(Bootstrapper application)
        {
            Log.Logger = new LoggerConfiguration().WriteTo
                .Sentry(o =>
                {
                    o.Dsn = SENTRY_DSN;
                    o.IsGlobalModeEnabled = true;
                    // Events at Debug and above are kept as breadcrumbs that accompany later
                    // reported events.
                    o.MinimumBreadcrumbLevel = LogEventLevel.Debug;
                    o.DefaultTags.Add("VSBuildConfiguration", "release");
                })
                .WriteTo.WixLogSink(
                    application,
                    outputTemplate: "{Message:lj}{NewLine}{Exception}"
                )
                .Enrich.WithEnvironmentUserName()
                .Enrich.WithMachineName()
                .Enrich.WithThreadId()
                .Enrich.WithThreadName()
                .Enrich.WithProcessId()
                .Enrich.WithProcessName()
                .CreateLogger();

            AppDomain.CurrentDomain.UnhandledException += OnDispatcherUnhandledException;
        }

        private static void OnDispatcherUnhandledException(object sender, UnhandledExceptionEventArgs e) => Log.Fatal((Exception)e.ExceptionObject, "Unhandled exception occurred");
    }
}
