// Stand-in for the sync framework the add-on extends (uSync.Core.Sync and
// uSync.Expansions.Core.ItemManagers): written from the add-on's callers only, to let it build and
// run; it is not the framework itself.
using System.Reflection;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Services;

using uSync.Core.Sync;

namespace uSync.Core.Sync
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SyncItemManagerAttribute(string entityType, string? tree = null) : Attribute
    {
        public string EntityType { get; } = entityType;
        public string? Tree { get; } = tree;
    }

    /// <summary>Turns an item picked in a back-office tree into a sync item.</summary>
    public interface ISyncItemManager : IDiscoverable
    {
        SyncLocalItem? GetEntity(SyncTreeItem treeItem);

        SyncEntityInfo GetSyncInfo(string entityType);
    }

    public class SyncTreeItem
    {
        public string Id { get; init; } = string.Empty;
    }

    public class SyncLocalItem
    {
        public string EntityType { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string? Name { get; set; }
        public Udi? Udi { get; set; }
        public bool HasChildren { get; set; }
    }

    public class SyncEntityInfo
    {
        public string SectionAlias { get; set; } = string.Empty;
        public string TreeAlias { get; set; } = string.Empty;
        public bool DoNotPickContainers { get; set; }
        public string PickerView { get; set; } = string.Empty;
    }
}

namespace uSync.Expansions.Core.ItemManagers
{
    public abstract class SyncItemManagerBase { }

    public abstract class SyncItemManagerEntityBase : SyncItemManagerBase, ISyncItemManager
    {
        protected readonly ServiceContext _services;

        protected SyncItemManagerEntityBase(ServiceContext services, ILogger<SyncItemManagerBase> logger)
        {
            _services = services;
            EntityType = GetType().GetCustomAttribute<SyncItemManagerAttribute>()!.EntityType;
        }

        protected string EntityType { get; }

        public abstract SyncLocalItem? GetEntity(SyncTreeItem treeItem);

        public abstract SyncEntityInfo GetSyncInfo(string entityType);

        /// <summary>The root of this entity type's tree.</summary>
        protected SyncLocalItem? GetRootItem(SyncTreeItem treeItem) => new()
        {
            EntityType = EntityType,
            Id = treeItem.Id,
            Name = EntityType,
            Udi = Udi.Create(EntityType),
            HasChildren = true
        };
    }
}
