/*
 * Binds configuration into settings objects and registers the Telegram bot client with its update
 * handling. SetupBotSettings exposes AldenoConfiguration both through IOptions and as a plain
 * singleton, and picks the bot type from the hosting environment. AddTelegramBotEngine registers a
 * named HttpClient whose typed ITelegramBotClient is built from TokenTT, an optional API URL and
 * retry settings, then adds the handler, receiver, database and command registrations.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Telegram.Bot;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.Types;

namespace ALDENO.DI;

public static class BotClients
{
    // Regular services
    public static IServiceCollection SetupBotSettings(this IServiceCollection services, IConfiguration configuration)
    {
        var aldenoConfigurationSection = configuration.GetSection("AldenoConfiguration");
        services.Configure<AldenoConfiguration>(aldenoConfigurationSection);
        // Get binds eagerly, so a missing or unbindable section stops startup here instead of
        // failing at first resolve.
        var aldenoConfiguration = aldenoConfigurationSection.Get<AldenoConfiguration>() ?? throw new InvalidOperationException("Configuration section 'AldenoConfiguration' is missing or invalid.");
        services.AddSingleton(aldenoConfiguration);

        // Only the exact, case-sensitive value "Production" selects tt_rating_bot; any other
        // value, or an unset variable, selects the dev bot.
        services.AddSingleton(sp =>
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Production"
                ? ActivatorUtilities.CreateInstance<BotSettings>(sp, BotType.tt_rating_bot)
                : ActivatorUtilities.CreateInstance<BotSettings>(sp, BotType.tt_rating_dev_bot));
        
        return services;
    }
    // Telegram Bot services
    public static IServiceCollection AddTelegramBotEngine(this IServiceCollection services, IConfiguration configuration)
    {
        // RemoveAllLoggers turns off the default HttpClient request logging for this client only.
        services.AddHttpClient("telegram_bot_client")
                .RemoveAllLoggers()
            .AddTypedClient<ITelegramBotClient>((httpClient, sp) =>
            {
                // A missing TokenTT throws when the client is first resolved, not at registration;
                // the message names AldenoConfiguration, not TokenTT.
                var options = new TelegramBotClientOptions(configuration.GetValue<string>("TokenTT") ?? throw new InvalidOperationException("Configuration section 'AldenoConfiguration' is missing."),
                    configuration.GetValue<string>("TelegramBotApiUrl"))
                {
                    RetryThreshold = 60, // 60 seconds
                    RetryCount = 5
                };

                // Bot types other than the two listed throw NotImplementedException when the
                // client is resolved.
                return sp.GetRequiredService<BotSettings>().Type switch
                {
                    BotType.tt_rating_bot => ActivatorUtilities.CreateInstance<TelegramBotClient>(sp, options, httpClient),
                    BotType.tt_rating_dev_bot => ActivatorUtilities.CreateInstance<TelegramBotClient>(sp, options, httpClient),
                    _ => throw new NotImplementedException()
                };
            });

        services.AddScoped<UpdateHandler>();
        services.AddScoped<ReceiverService>();
        
        services.AddDatabase(configuration);

        services.AddCommands(configuration);
        
        return services;
    }
    
    
}
