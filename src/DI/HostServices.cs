/*
 * Registers the services the actions and timers share, the notification services, the timers and
 * the two hosted services. The timers are singletons collected as ITimers for TimersDispatcher to
 * run.
 */
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Actions;
using ALDENO.Core;
using ALDENO.Notifications;
using ALDENO.PushNotifications;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Timers;
using ALDENO.Timers.Abstractions;
using ALDENO.Timers.Core;

namespace ALDENO.DI;

public static class HostServices
{
    /// <summary>
    /// What the actions, the timers and the start resolve besides the actions themselves.
    /// </summary>
    public static IServiceCollection AddHostServices(this IServiceCollection services)
    {
        services.AddScoped<RouterParameters>();
        services.AddScoped<IPlayerService, PlayerService>();
        services.AddHttpClient<IImageStore, ImageStore>();
        services.AddSingleton<IErrorReporting, ErrorReporting>();
        services.AddScoped<ITimersHelper, TimersHelper>();

        services.AddScoped<IFcmNotificationService, FcmNotificationService>();
        services.AddScoped<INotificationService, TelegramNotificationService>();
        // With two INotificationService registrations, resolving an enumerable gives both,
        // Telegram first, while resolving a single service gives the last one,
        // PushNotificationService.
        services.AddScoped<INotificationService, PushNotificationService>();

        services.AddSingleton<ITimers, ReminderTimer>();
        services.AddSingleton<ITimers, DialogsTimer>();
        services.AddSingleton<ITimers, InactivePlayersTimer>();
        services.AddSingleton<ITimers, DbMaintenanceTimer>();
        services.AddSingleton<ITimers, TournamentsTimer>();
        services.AddSingleton<ITimers, RttfProxyCheckTimer>();
        // Hosted services start in registration order, so the timers' dispatcher starts before
        // polling.
        services.AddHostedService<TimersDispatcher>();

        services.AddHostedService<PollingService>();
        return services;
    }
}
