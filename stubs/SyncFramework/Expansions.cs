// Stand-in for the sync framework the add-on extends (uSync.Expansions.Core): written from the
// add-on's callers only, to let it build and run; it is not the framework itself.
using Microsoft.Extensions.DependencyInjection;

using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;

using uSync.BackOffice.Configuration;
using uSync.BackOffice.Models;
using uSync.BackOffice.Services;
using uSync.BackOffice;
using uSync.BackOffice.SyncHandlers;
using uSync.Core;
using uSync.Core.Cache;
using uSync.Core.Dependency;
using uSync.Core.Mapping;
using uSync.Core.Serialization;
using uSync.Core.Sync;
using uSync.Core.Tracking;

namespace uSync.Expansions.Core;

public interface ISyncExpansion
{
    int TrialPeriod { get; }
}

/// <summary>
///  The licence check. No licence can be had here, so it always refuses: the add-ons run
///  unlicensed.
/// </summary>
public class CompleteManager
{
    public bool IsValid(string product, string version) => false;
}

public class uSyncExpansionsCoreComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder) => builder.AdduSyncCompleteCore();
}

public static class uSyncExpansionsCoreBuilderExtensions
{
    private static readonly Type[] parts =
    [
        typeof(ISyncHandler), typeof(ISyncAddOn), typeof(ISyncItemManager), typeof(ISyncSerializer<>),
        typeof(SyncSerializerBase<>), typeof(SyncXmlTracker<>), typeof(ISyncDependencyChecker<>)
    ];

    /// <summary>
    ///  Registers the framework's services once, and every handler, serializer, tracker, dependency
    ///  checker, item manager and add-on that Umbraco's type loader finds.
    /// </summary>
    public static IUmbracoBuilder AdduSyncCompleteCore(this IUmbracoBuilder builder)
    {
        if (builder.Services.Any(x => x.ServiceType == typeof(ISyncItemFactory))) return builder;

        builder.Services.AddSingleton<ISyncItemFactory, SyncItemFactory>();
        builder.Services.AddSingleton<SyncSerializerCollection>();
        builder.Services.AddSingleton<SyncFileService>();
        builder.Services.AddSingleton<uSyncEventService>();
        builder.Services.AddSingleton<uSyncConfigService>();
        builder.Services.AddSingleton<uSyncCapabilityChecker>();
        builder.Services.AddSingleton<CompleteManager>();
        builder.Services.AddSingleton<SyncEntityCache>();
        builder.Services.AddSingleton<SyncValueMapperCollection>();

        foreach (var type in builder.TypeLoader.GetTypes<IDiscoverable>().Where(x => !x.IsAbstract))
        {
            var services = type.GetInterfaces().Concat(BaseTypes(type))
                .Where(x => parts.Contains(x.IsGenericType ? x.GetGenericTypeDefinition() : x))
                .ToList();
            if (services.Count == 0) continue;

            builder.Services.AddSingleton(type);
            foreach (var service in services)
                builder.Services.AddSingleton(service, sp => sp.GetRequiredService(type));
        }

        return builder;
    }

    private static IEnumerable<Type> BaseTypes(Type type)
    {
        for (var baseType = type.BaseType; baseType is not null; baseType = baseType.BaseType)
            yield return baseType;
    }
}
