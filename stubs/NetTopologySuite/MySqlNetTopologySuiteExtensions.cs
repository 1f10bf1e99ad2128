// Local stand-in for the package Pomelo.EntityFrameworkCore.MySql.NetTopologySuite, which is not served
// here: UseNetTopologySuite() registers the Point/Geometry type mapping and the ST_Distance_Sphere
// translations that the bot's queries use.
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;
using Pomelo.EntityFrameworkCore.MySql.NetTopologySuite;

namespace Microsoft.EntityFrameworkCore
{
    public static class MySqlNetTopologySuiteDbContextOptionsBuilderExtensions
    {
        /// <summary>Maps NetTopologySuite geometries to MySQL/MariaDB spatial columns.</summary>
        public static MySqlDbContextOptionsBuilder UseNetTopologySuite(this MySqlDbContextOptionsBuilder optionsBuilder)
        {
            var builder = ((IRelationalDbContextOptionsBuilderInfrastructure)optionsBuilder).OptionsBuilder;
            ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(
                builder.Options.FindExtension<MySqlNetTopologySuiteOptionsExtension>() ?? new MySqlNetTopologySuiteOptionsExtension());
            return optionsBuilder;
        }
    }
}

namespace Pomelo.EntityFrameworkCore.MySql.NetTopologySuite
{
    /// <summary>Adds the spatial plugins to the provider's services.</summary>
    public class MySqlNetTopologySuiteOptionsExtension : IDbContextOptionsExtension
    {
        private DbContextOptionsExtensionInfo? _info;

        public DbContextOptionsExtensionInfo Info => _info ??= new ExtensionInfo(this);

        /// <summary>
        /// Registers type mappings and method translations only; the package also translates
        /// geometry properties such as X, Y and Area, which stay untranslated here.
        /// </summary>
        public void ApplyServices(IServiceCollection services)
            => new EntityFrameworkRelationalServicesBuilder(services)
                .TryAdd<IRelationalTypeMappingSourcePlugin, MySqlGeometryTypeMappingSourcePlugin>()
                .TryAdd<IMethodCallTranslatorPlugin, MySqlGeometryMethodCallTranslatorPlugin>();

        public void Validate(IDbContextOptions options)
        {
        }

        private sealed class ExtensionInfo(IDbContextOptionsExtension extension) : DbContextOptionsExtensionInfo(extension)
        {
            public override bool IsDatabaseProvider => false;
            public override string LogFragment => "using NetTopologySuite ";
            public override int GetServiceProviderHashCode() => 0;
            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;
            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
                => debugInfo["MySql:UseNetTopologySuite"] = "1";
        }
    }
}
