/*
 * Registers the bot's actions, parsers, rating, geocoding and system services in the DI container,
 * then chains the registration helpers for database, cache, bot settings, parsers and Firebase.
 * Lifetimes differ: scoped services live for one scope, transient ones are rebuilt on each
 * resolve, and singletons are shared by the whole application. The rating system and geocode
 * client are registered through factories, so their extra constructor arguments are gathered only
 * when they are first resolved.
 */
using GeocodeSharp.Google;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Actions;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Parsers;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.Dialogs;
using ALDENO.PushNotifications;
using ALDENO.RatingSystems;
using ALDENO.Services;
using ALDENO.Services.Abstractions;

namespace ALDENO.DI;

public static class ActionServices
{
    public static IServiceCollection AddActions(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<Dialog>();
        services.AddScoped<CustomTitle>();
        services.AddScoped<IPlayerEntityParser, PlayerEntityParser>();
        services.AddScoped<Discarder>();
        services.AddTransient<GameMessageGenerator>();

        // Avatar update coordinator (shared across requests)
        services.AddSingleton<AvatarUpdateCoordinator>();

        services.AddTransient<IConfirmAction, ConfirmAction>();
        services.AddTransient<ForceConfirmAction>();
        services.AddTransient<IRevertAction, RevertAction>();
        services.AddTransient<BroadcastAction>();
        services.AddTransient<TopAction>();
        services.AddTransient<IUnclassifiedAction, UnclassifiedAction>();
        services.AddTransient<ProfileSettingsAction>();
        services.AddTransient<ChatSettingsAction>();
        services.AddTransient<HelpAction>();
        services.AddTransient<IDiscardAction, DiscardAction>();
        services.AddTransient<IImportAction, ImportAction>();
        services.AddTransient<SearchAction>();
        services.AddTransient<LoginAction>();
        services.AddTransient<INewGameAction, NewGameAction>();
        services.AddTransient<HistoryAction>();
        // The Elo system is built once, on its first resolve, with BotSettings.WinsDivider passed
        // as an extra constructor argument; ActivatorUtilities fills the remaining parameters from
        // the container. BotSettings is registered later by SetupBotSettings, which works because
        // the factory runs only at resolve time.
        services.AddSingleton<IRatingSystem>(serviceProvider =>
        {
            var settings = serviceProvider.GetRequiredService<BotSettings>();
            return ActivatorUtilities.CreateInstance<EloSystem>(serviceProvider, settings.WinsDivider);
        });
        services.AddScoped<IRatingCalculator, RatingCalculator>();
        services.AddSingleton<IGeocodeClient>(serviceProvider =>
        {
            // The GoogleGeoKey value is read when the singleton is first resolved, not at
            // registration.
            return ActivatorUtilities.CreateInstance<GeocodeClient>(serviceProvider, configuration["GoogleGeoKey"]!);
        });
        services.AddSingleton<IGeocoding, Geocoding>();
        services.AddScoped<ISystemService, SystemService>();

        // These calls register services that the registrations above can depend on; DI resolves
        // lazily, so their order here does not matter.
        services.AddDatabase(configuration);
        services.AddCache();
        services.SetupBotSettings(configuration);
        services.AddParsers(configuration);
        services.ConfigureFirebaseSdk();
        
        return services;
    }
}
