/*
 * Registers the bootstrapper's display handlers and the install wizard's window, view models and
 * pages in the container, and adds a Serilog sink extension that writes to the Burn engine's log.
 * Every registration here is transient, so each resolution builds a new object. The wizard pages
 * are all registered under IWizardPage, so resolving IEnumerable<IWizardPage> yields one of each
 * in registration order.
 */
using System;
using Dalvitec.OPC.Bundle.Bootstrapper.DisplayHandlers;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Contracts;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.Pages;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.InstallWizard.ViewModels;
using Dalvitec.OPC.Bundle.Bootstrapper.Windows.NoneWindow;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Configuration;
using Serilog.Formatting.Display;

namespace Dalvitec.OPC.Bundle.Bootstrapper.DependencyInjection.Extensions;

public static class BootstrapperExtensions
{
    public static void AddDisplayHandlers(this IServiceCollection services)
    {
        services.AddTransient<NoneWindow>();
        services.AddTransient<NoneDisplayHandler>();
        services.AddTransient<EmbeddedDisplayHandler>();
        services.AddTransient<FullDisplayHandler>();
        // FullDisplayHandler takes this factory rather than a window, so no window is built until
        // the delegate is called after detection completes, and each call resolves a new transient
        // window.
        services.AddTransient<Func<InstallWizardWindow>>(provider => provider.GetRequiredService<InstallWizardWindow>);
    }

    public static void AddInstallWizard(this IServiceCollection services)
    {
        services.AddTransient<InstallWizardWindow>();
        services.AddTransient<InstallWizardViewModel>();

        services.AddTransient<ProgressViewModel>();
        services.AddTransient<FinishedViewModel>();
        services.AddTransient<FailedViewModel>();
        services.AddTransient<CancelledViewModel>();

        // Four implementations of one interface: resolving IEnumerable<IWizardPage> returns all
        // four, while resolving a single IWizardPage gives the last registered, CancelledPage.
        services.AddTransient<IWizardPage, ProgressPage>();
        services.AddTransient<IWizardPage, FinishedPage>();
        services.AddTransient<IWizardPage, FailedPage>();
        services.AddTransient<IWizardPage, CancelledPage>();
    }

    /// <summary>
    /// Writes log events to the Burn engine's log.
    /// </summary>
    public static LoggerConfiguration WixLogSink(this LoggerSinkConfiguration sinkConfiguration, Bootstrapper bootstrapper, string outputTemplate)
    {
        // Returning the LoggerConfiguration from Sink lets WriteTo calls keep chaining after this
        // one.
        return sinkConfiguration.Sink(new WixLogSink(bootstrapper, new MessageTemplateTextFormatter(outputTemplate)));
    }
}
