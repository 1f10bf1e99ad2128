// Local stand-in for the package Pomelo.EntityFrameworkCore.MySql.NetTopologySuite: translates the
// geometry methods the bot's queries use, in metres on the sphere (X = longitude, Y = latitude):
// Distance(b) -> ST_Distance_Sphere(a, b); IsWithinDistance(b, d) -> ST_Distance_Sphere(a, b) <= d.
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using NetTopologySuite.Geometries;

namespace Pomelo.EntityFrameworkCore.MySql.NetTopologySuite;

public class MySqlGeometryMethodCallTranslatorPlugin(ISqlExpressionFactory sqlExpressionFactory, IRelationalTypeMappingSource typeMappingSource)
    : IMethodCallTranslatorPlugin
{
    public IEnumerable<IMethodCallTranslator> Translators { get; } =
        [new MySqlGeometryMethodCallTranslator(sqlExpressionFactory, typeMappingSource)];
}

public class MySqlGeometryMethodCallTranslator(ISqlExpressionFactory sqlExpressionFactory, IRelationalTypeMappingSource typeMappingSource)
    : IMethodCallTranslator
{
    public SqlExpression? Translate(SqlExpression? instance, MethodInfo method, IReadOnlyList<SqlExpression> arguments,
        IDiagnosticsLogger<DbLoggerCategory.Query> logger)
    {
        if (instance is null || !typeof(Geometry).IsAssignableFrom(method.DeclaringType) || arguments.Count == 0)
        {
            return null;
        }

        // Only Distance and IsWithinDistance are translated here; every other geometry member
        // returns null and stays untranslated, whereas the package translates many more.
        switch (method.Name)
        {
            case nameof(Geometry.Distance) when arguments.Count == 1:
                return DistanceSphere(instance, arguments[0]);
            case nameof(Geometry.IsWithinDistance) when arguments.Count == 2:
                return sqlExpressionFactory.LessThanOrEqual(DistanceSphere(instance, arguments[0]),
                    sqlExpressionFactory.ApplyDefaultTypeMapping(arguments[1]));
            default:
                return null;
        }
    }

    private SqlExpression DistanceSphere(SqlExpression a, SqlExpression b)
        => sqlExpressionFactory.Function(
            "ST_Distance_Sphere",
            [sqlExpressionFactory.ApplyDefaultTypeMapping(a), sqlExpressionFactory.ApplyDefaultTypeMapping(b)],
            nullable: true,
            argumentsPropagateNullability: [true, true],
            typeof(double),
            typeMappingSource.FindMapping(typeof(double)));
}
