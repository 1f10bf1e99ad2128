/*
 * Registers the framework in-memory cache and a single ICacheProvider shared by the whole
 * application.
 */
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Cache;

namespace ALDENO.DI;

public static class CacheServices
{
    public static IServiceCollection AddCache(this IServiceCollection services)
    {
        services.AddMemoryCache();
        services.AddSingleton<ICacheProvider, CacheProvider>();
        return services;
    }
}
