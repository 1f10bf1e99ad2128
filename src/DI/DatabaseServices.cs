using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ALDENO.DI;

public static class DatabaseServices
{
    public static IServiceCollection AddDatabase(this IServiceCollection services, IConfiguration configuration)
    {
        return services;
    }
}
