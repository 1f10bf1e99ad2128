/*
 * Registers the command builder as scoped and every concrete AbstractCommand subclass in the
 * commands' assembly as transient, so each command the builder resolves is a new instance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Commands;
using ALDENO.Commands.Abstractions;

namespace ALDENO.DI;

public static class CommandServices
{
    public static IServiceCollection AddCommands(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<ICommandBuilder, CommandFactory>();

        // Every command CommandFactory resolves; each resolve gets a fresh command to configure.
        foreach (var commandType in typeof(AbstractCommand).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false } && t.IsSubclassOf(typeof(AbstractCommand))))
        {
            // Registered under its own type only, so commands are resolved by concrete type.
            services.AddTransient(commandType);
        }

        return services;
    }
}
