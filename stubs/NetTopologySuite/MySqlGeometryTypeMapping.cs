// Local stand-in for the package Pomelo.EntityFrameworkCore.MySql.NetTopologySuite: the type mapping
// between NetTopologySuite geometries and spatial columns. Values travel in MySQL's internal geometry
// format, a 4-byte little-endian SRID followed by the WKB of the geometry.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Pomelo.EntityFrameworkCore.MySql.NetTopologySuite;

/// <summary>Finds the mapping of a Geometry type or of a spatial store type.</summary>
public class MySqlGeometryTypeMappingSourcePlugin : IRelationalTypeMappingSourcePlugin
{
    private static readonly Dictionary<string, Type> StoreTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["geometry"] = typeof(Geometry),
        ["point"] = typeof(Point),
        ["linestring"] = typeof(LineString),
        ["polygon"] = typeof(Polygon),
        ["multipoint"] = typeof(MultiPoint),
        ["multilinestring"] = typeof(MultiLineString),
        ["multipolygon"] = typeof(MultiPolygon),
        ["geometrycollection"] = typeof(GeometryCollection),
    };

    private readonly ConcurrentDictionary<(Type, string), RelationalTypeMapping> _mappings = new();

    public RelationalTypeMapping? FindMapping(in RelationalTypeMappingInfo mappingInfo)
    {
        var clrType = mappingInfo.ClrType;
        var storeType = mappingInfo.StoreTypeNameBase;
        if (clrType is null && (storeType is null || !StoreTypes.TryGetValue(storeType, out clrType)))
        {
            return null;
        }
        if (!typeof(Geometry).IsAssignableFrom(clrType)
            || (storeType is not null && !StoreTypes.ContainsKey(storeType)))
        {
            return null;
        }

        storeType ??= StoreTypes.FirstOrDefault(t => t.Value == clrType).Key ?? "geometry";
        return _mappings.GetOrAdd((clrType, storeType.ToLowerInvariant()), key =>
            (RelationalTypeMapping)Activator.CreateInstance(
                typeof(MySqlGeometryTypeMapping<>).MakeGenericType(key.Item1), key.Item2)!);
    }
}

/// <summary>A geometry column; the provider value is the internal format as byte[].</summary>
public class MySqlGeometryTypeMapping<TGeometry> : RelationalTypeMapping
    where TGeometry : Geometry
{
    public MySqlGeometryTypeMapping(string storeType)
        : base(new RelationalTypeMappingParameters(
            new CoreTypeMappingParameters(
                typeof(TGeometry),
                new ValueConverter<TGeometry, byte[]>(g => MySqlGeometryFormat.Write(g), b => (TGeometry)MySqlGeometryFormat.Read(b)),
                new ValueComparer<TGeometry>(
                    (a, b) => a == null ? b == null : b != null && a.EqualsExact(b),
                    g => g.GetHashCode(),
                    g => (TGeometry)g.Copy())),
            storeType,
            StoreTypePostfix.None,
            System.Data.DbType.Binary))
    {
    }

    protected MySqlGeometryTypeMapping(RelationalTypeMappingParameters parameters)
        : base(parameters)
    {
    }

    protected override RelationalTypeMapping Clone(RelationalTypeMappingParameters parameters)
        => new MySqlGeometryTypeMapping<TGeometry>(parameters);

    /// <summary>A constant geometry is written as a hexadecimal literal of the internal format.</summary>
    protected override string GenerateNonNullSqlLiteral(object value)
        => "0x" + Convert.ToHexString(value as byte[] ?? MySqlGeometryFormat.Write((Geometry)value));
}

/// <summary>MySQL's internal geometry format: SRID (Int32, little-endian) + WKB.</summary>
public static class MySqlGeometryFormat
{
    public static byte[] Write(Geometry geometry)
    {
        var wkb = new WKBWriter(ByteOrder.LittleEndian, handleSRID: false, emitZ: false, emitM: false).Write(geometry);
        var result = new byte[wkb.Length + 4];
        BinaryPrimitives.WriteInt32LittleEndian(result, geometry.SRID);
        wkb.CopyTo(result, 4);
        return result;
    }

    public static Geometry Read(byte[] value)
    {
        var geometry = new WKBReader().Read(value.AsSpan(4).ToArray());
        geometry.SRID = BinaryPrimitives.ReadInt32LittleEndian(value);
        return geometry;
    }
}
