// STAND-IN for the System.CommandLine.Hosting package, which the registry does not serve: the
// members the CLI's Program calls. UseHost builds and starts a host around the invocation;
// UseCommandHandler makes the chosen command's handler come from the host's services (constructor
// injection), with its public properties bound by name from the parsed arguments and options by
// the served NamingConventionBinder.
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.NamingConventionBinder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace System.CommandLine.Hosting;

public static class HostingExtensions
{
    public static CommandLineBuilder UseHost(this CommandLineBuilder builder,
        Func<string[], IHostBuilder> hostBuilderFactory, Action<IHostBuilder> configureHost)
    {
        return builder.AddMiddleware(async (invocation, next) =>
        {
            var hostBuilder = hostBuilderFactory(invocation.ParseResult.UnparsedTokens.ToArray());
            hostBuilder.Properties[typeof(InvocationContext)] = invocation;
            hostBuilder.ConfigureServices((_, services) =>
            {
                services.AddSingleton(invocation);
                services.AddSingleton(invocation.ParseResult);
            });
            configureHost(hostBuilder);

            using var host = hostBuilder.Build();
            invocation.BindingContext.AddService(typeof(IHost), _ => host);
            await host.StartAsync();
            try
            {
                await next(invocation);
            }
            finally
            {
                await host.StopAsync();
            }
        });
    }

    public static IHostBuilder UseCommandHandler<TCommand, THandler>(this IHostBuilder builder)
        where TCommand : Command
        where THandler : class, ICommandHandler
    {
        var invocation = (InvocationContext)builder.Properties[typeof(InvocationContext)];
        if (invocation.ParseResult.CommandResult.Command is TCommand command)
        {
            builder.ConfigureServices((_, services) => services.AddTransient<THandler>());
            command.Handler = new HostedHandler<THandler>();
        }
        return builder;
    }

    private class HostedHandler<THandler> : ICommandHandler where THandler : class, ICommandHandler
    {
        private static THandler Resolve(InvocationContext context)
        {
            var host = (IHost)context.BindingContext.GetService(typeof(IHost))!;
            var handler = host.Services.GetRequiredService<THandler>();
            new ModelBinder<THandler>().UpdateInstance(handler, context.BindingContext);
            return handler;
        }

        public int Invoke(InvocationContext context) => Resolve(context).Invoke(context);

        public Task<int> InvokeAsync(InvocationContext context) => Resolve(context).InvokeAsync(context);
    }
}
