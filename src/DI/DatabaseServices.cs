using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ALDENO.Configuration;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.DI;

public static class DatabaseServices
{
    /// <summary>
    /// The repositories open a new context per call and keep no request state, so they are
    /// singletons. TryAdd makes a second call (AddActions and AddTelegramBotEngine both call this)
    /// harmless.
    /// </summary>
    public static IServiceCollection AddDatabase(this IServiceCollection services, IConfiguration configuration)
    {
        string ConnectionString() => GetConnectionString(configuration);
        static ILoggerFactory Logs(IServiceProvider sp) => sp.GetRequiredService<ILoggerFactory>();
        services.TryAddSingleton<IDbService>(sp =>
            new DbService(Logs(sp), ConnectionString(), sp.GetRequiredService<AldenoConfiguration>()));
        services.TryAddSingleton<IGameRepository>(sp =>
            new GameRepository(Logs(sp), ConnectionString(), sp.GetRequiredService<AldenoConfiguration>()));
        services.TryAddSingleton<IChatService>(sp => new ChatService(Logs(sp), ConnectionString()));
        services.TryAddSingleton<IPlayerRepository>(sp => new PlayerRepository(Logs(sp), ConnectionString()));
        services.TryAddSingleton<IRttfRepository>(sp => new RttfRepository(Logs(sp), ConnectionString()));
        services.TryAddSingleton<IMessagesRepository>(sp => new MessagesRepository(Logs(sp), ConnectionString()));
        return services;
    }

    /// <summary>
    /// Creates the schema from the model when the database has no tables yet (no migrations);
    /// returns false when it already existed. Call once at start, after the host is built.
    /// </summary>
    public static bool EnsureDatabaseCreated(this IServiceProvider serviceProvider)
    {
        using var context = new TTRatingDB(serviceProvider.GetRequiredService<ILoggerFactory>(),
            GetConnectionString(serviceProvider.GetRequiredService<IConfiguration>()), false);
        return context.Database.EnsureCreated();
    }

    private static string GetConnectionString(IConfiguration configuration)
        => configuration.GetConnectionString("DefaultConnection")
           ?? throw new InvalidOperationException("Connection string 'DefaultConnection' is missing.");
}
