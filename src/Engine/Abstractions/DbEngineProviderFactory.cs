using VelreRo.SchemaCompare.Engine.Providers.MySql;
using VelreRo.SchemaCompare.Engine.Providers.Oracle;
using VelreRo.SchemaCompare.Engine.Providers.PostgreSql;
using VelreRo.SchemaCompare.Engine.Providers.SqlServer;

namespace VelreRo.SchemaCompare.Engine.Abstractions;

public static class DbEngineProviderFactory
{
    /// <summary>
    /// Every provider the factory knows about. Used when you have a <see cref="DbEngineKind"/>
    /// in hand and want its provider — works regardless of <see cref="IDbEngineProvider.IsSupported"/>.
    /// </summary>
    private static readonly IReadOnlyList<IDbEngineProvider> AllProviders =
    [
        new SqlServerEngineProvider(),
        new PostgreSqlEngineProvider(),
        new OracleEngineProvider(),
        new MySqlEngineProvider(),
    ];

    public static IDbEngineProvider Create(DbEngineKind kind)
    {
        // Returns the provider even when IsSupported is false; callers check support themselves.
        foreach (var provider in AllProviders)
            if (provider.Kind == kind)
                return provider;

        // Every enum value has a provider, so this is reached only by an out-of-range cast.
        throw new NotImplementedException($"No engine provider is registered for {kind}.");
    }

    /// <summary>Every registered provider, supported or not.</summary>
    public static IReadOnlyList<IDbEngineProvider> GetAll() => AllProviders;

    /// <summary>Providers whose <see cref="IDbEngineProvider.IsSupported"/> is true.</summary>
    public static IReadOnlyList<IDbEngineProvider> GetSupported() =>
        AllProviders.Where(p => p.IsSupported).ToArray();
}
