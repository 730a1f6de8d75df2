// Stand-in for the sync framework the add-on extends (uSync.BackOffice): written from the add-on's
// callers only, to let it build and run; it is not the framework itself.
using System.Reflection;
using System.Xml.Linq;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;

using uSync.BackOffice.Configuration;
using uSync.BackOffice.Services;
using uSync.Core;
using uSync.Core.Models;
using uSync.Core.Serialization;

namespace uSync.BackOffice
{
    public delegate void SyncUpdateCallback(string? message, int count, int total);

    /// <summary>What a handler did with one item.</summary>
    public class uSyncAction
    {
        public bool Success { get; init; }
        public string Name { get; init; } = string.Empty;
        public string HandlerAlias { get; init; } = string.Empty;
        public string ItemType { get; init; } = string.Empty;
        public ChangeType Change { get; init; }
        public string? Message { get; init; }
        public Exception? Exception { get; init; }
        public IEnumerable<uSyncChange> Details { get; init; } = [];

        public static uSyncAction Fail(string name, string handlerType, string itemType, ChangeType change, string message, Exception ex)
            => new() { Name = name, HandlerAlias = handlerType, ItemType = itemType, Change = change, Message = message, Exception = ex };
    }

    /// <summary>
    /// Has no members here, whereas uSync's event service raises events around imports and exports.
    /// </summary>
    public class uSyncEventService { }
}

namespace uSync.BackOffice.Configuration
{
    /// <summary>
    /// Empty here, unlike uSync's handler settings, which carry options such as Enabled, so every
    /// config argument below goes unread.
    /// </summary>
    public class HandlerSettings { }

    public class uSyncConfigService(IConfiguration configuration)
    {
        /// <summary>The folder the sync files go to ("uSync:Folder", by default ./uSync).</summary>
        public string RootFolder => configuration["uSync:Folder"] is { Length: > 0 } folder
            ? folder
            : Path.Combine(Directory.GetCurrentDirectory(), "uSync");
    }
}

namespace uSync.BackOffice.Models
{
    /// <summary>An add-on the sync back office lists.</summary>
    public interface ISyncAddOn : IDiscoverable
    {
        string Name { get; }
        string Version { get; }
        string Icon { get; }
        string View { get; }
        string Alias { get; }
        string DisplayName { get; }
        int SortOrder { get; }
    }
}

namespace uSync.BackOffice.Services
{
    public class SyncFileService
    {
        public IEnumerable<string> GetFiles(string? folder, string extensions)
            => Directory.Exists(folder)
                ? Directory.GetFiles(folder, extensions).OrderBy(x => x, StringComparer.Ordinal)
                : [];

        public XElement LoadXElement(string file) => XElement.Load(file);

        public void SaveXElement(XElement node, string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            node.Save(file);
        }
    }
}

namespace uSync.BackOffice.SyncHandlers
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SyncHandlerAttribute(string alias, string name, string folder, int priority) : Attribute
    {
        public string Alias { get; } = alias;
        public string Name { get; } = name;
        public string Folder { get; } = folder;
        public int Priority { get; } = priority;
        public string Icon { get; set; } = string.Empty;
        public bool IsTwoPass { get; set; }
        public string EntityType { get; set; } = string.Empty;
    }

    /// <summary>Exports, reports and imports one kind of item, each item in its own file.</summary>
    public interface ISyncHandler : IDiscoverable
    {
        string Alias { get; }
        string DefaultFolder { get; }
        int Priority { get; }

        IEnumerable<uSyncAction> ExportAll(string folder, HandlerSettings config, SyncUpdateCallback callback);

        IEnumerable<uSyncAction> ReportFolder(string folder, HandlerSettings config, SyncUpdateCallback callback);

        IEnumerable<uSyncAction> ImportAll(string folder, HandlerSettings config, SyncUpdateCallback? callback);
    }

    public abstract class SyncHandlerBase<TObject, TService> : ISyncHandler
        where TObject : IEntity
        where TService : IService
    {
        protected readonly IEntityService entityService;
        protected readonly IShortStringHelper shortStringHelper;
        protected readonly SyncFileService syncFileService;
        protected readonly string handlerType;
        private readonly uSyncConfigService configService;
        private readonly ISyncItemFactory itemFactory;
        private readonly SyncHandlerAttribute meta;

        /// <summary>
        /// The logger, caches and event service are accepted and dropped, while uSync's handler
        /// base keeps them for its work.
        /// </summary>
        protected SyncHandlerBase(ILogger logger, IEntityService entityService, AppCaches appCaches,
            IShortStringHelper shortStringHelper, SyncFileService syncFileService, uSyncEventService eventService,
            uSyncConfigService configService, ISyncItemFactory itemFactory)
        {
            this.entityService = entityService;
            this.shortStringHelper = shortStringHelper;
            this.syncFileService = syncFileService;
            this.configService = configService;
            this.itemFactory = itemFactory;
            meta = GetType().GetCustomAttribute<SyncHandlerAttribute>()!;
            handlerType = meta.Alias;
        }

        public string Alias => meta.Alias;

        public string DefaultFolder => meta.Folder;

        public int Priority => meta.Priority;

        public abstract string Group { get; }

        private SyncSerializerBase<TObject> Serializer => itemFactory.GetSerializer<TObject>();

        private static readonly SyncSerializerOptions options = new();

        public virtual IEnumerable<uSyncAction> ExportAll(string folder, HandlerSettings config, SyncUpdateCallback callback)
        {
            var actions = new List<uSyncAction>();
            var entities = GetChildItems(-1).ToList();
            for (var i = 0; i < entities.Count; i++)
            {
                var item = GetFromService(entities[i].Id);
                if (item is null) continue;
                callback?.Invoke(GetItemName(item), i + 1, entities.Count);
                actions.AddRange(Export(item, folder, config));
            }
            return actions;
        }

        public IEnumerable<uSyncAction> Export(TObject item, string folder, HandlerSettings config)
        {
            var attempt = Serializer.Serialize(item, options);
            if (attempt.Success && attempt.Item is not null)
                syncFileService.SaveXElement(attempt.Item, ItemFile(folder, item));

            return [Action(GetItemName(item), attempt.Success, attempt.Change, attempt.Message)];
        }

        /// <summary>Compares each file with the site: create, update or no change, with the differences.</summary>
        public virtual IEnumerable<uSyncAction> ReportFolder(string folder, HandlerSettings config, SyncUpdateCallback callback)
        {
            var actions = new List<uSyncAction>();
            var files = GetImportFiles(folder).ToList();
            for (var i = 0; i < files.Count; i++)
            {
                var node = syncFileService.LoadXElement(files[i]);
                callback?.Invoke(node.GetAlias(), i + 1, files.Count);
                var existing = FindExisting(node);

                if (node.Name == uSyncConstants.Xml.Empty)
                {
                    actions.Add(Action(node.GetAlias(), true, existing is null ? ChangeType.NoChange : ChangeType.Delete, null));
                    continue;
                }

                var details = itemFactory.GetTrackers<TObject>().SelectMany(x => x.GetChanges(node)).ToList();
                var change = existing is null ? ChangeType.Create
                    : details.Count > 0 ? ChangeType.Update : ChangeType.NoChange;
                actions.Add(Action(node.GetAlias(), true, change, null, details));
            }
            return actions;
        }

        /// <summary>
        ///  Imports each file (a delete marker deletes the item); a two-pass handler then runs the
        ///  second pass on every item imported.
        /// </summary>
        public IEnumerable<uSyncAction> ImportAll(string folder, HandlerSettings config, SyncUpdateCallback? callback)
        {
            var actions = new List<uSyncAction>();
            var imported = new List<(TObject Item, XElement Node)>();
            var files = GetImportFiles(folder).ToList();
            for (var i = 0; i < files.Count; i++)
            {
                var node = syncFileService.LoadXElement(files[i]);
                callback?.Invoke(node.GetAlias(), i + 1, files.Count);
                if (!ShouldImport(node, config)) continue;

                if (node.Name == uSyncConstants.Xml.Empty)
                {
                    var existing = FindExisting(node);
                    if (existing is null) continue;
                    DeleteViaService(existing);
                    actions.Add(Action(node.GetAlias(), true, ChangeType.Delete, null));
                    continue;
                }

                var attempt = Serializer.Deserialize(node, options);
                actions.Add(Action(attempt.Name ?? node.GetAlias(), attempt.Success, attempt.Change, attempt.Message));
                if (meta.IsTwoPass && attempt.Success && attempt.Item is not null)
                    imported.Add((attempt.Item, node));
            }

            foreach (var (item, node) in imported)
            {
                var attempt = Serializer.DeserializeSecondPass(item, node, options);
                if (!attempt.Success)
                    actions.Add(Action(attempt.Name ?? node.GetAlias(), false, attempt.Change, attempt.Message));
            }
            return actions;
        }

        /// <summary>Writes the file of each item the site saved.</summary>
        public void Handle(SavedNotification<TObject> notification)
        {
            foreach (var item in notification.SavedEntities)
                Export(item, Path.Combine(configService.RootFolder, DefaultFolder), new HandlerSettings());
        }

        /// <summary>Writes a delete marker for each item the site deleted.</summary>
        public void Handle(DeletedNotification<TObject> notification)
        {
            foreach (var item in notification.DeletedEntities)
            {
                var attempt = Serializer.SerializeEmpty(item, SyncActionType.Delete, Serializer.ItemAlias(item));
                if (attempt.Item is not null)
                    syncFileService.SaveXElement(attempt.Item, ItemFile(Path.Combine(configService.RootFolder, DefaultFolder), item));
            }
        }

        protected virtual IEnumerable<string> GetImportFiles(string folder) => syncFileService.GetFiles(folder, "*.config");

        protected virtual bool ShouldImport(XElement node, HandlerSettings config) => true;

        protected virtual IEnumerable<IEntity> GetChildItems(int parent)
            => entityService.GetChildren(parent, UdiEntityTypeHelper.ToUmbracoObjectType(meta.EntityType));

        protected virtual void DeleteViaService(TObject item) => Serializer.DeleteItem(item);

        protected virtual TObject? GetFromService(int id) => Serializer.FindItem(id);

        protected virtual TObject? GetFromService(Guid key) => Serializer.FindItem(key);

        protected virtual TObject? GetFromService(string alias) => Serializer.FindItem(alias);

        protected abstract string GetItemName(TObject item);

        protected abstract string GetItemPath(TObject item, bool useGuid, bool isFlat);

        private TObject? FindExisting(XElement node) => GetFromService(node.GetKey()) ?? GetFromService(node.GetAlias());

        private string ItemFile(string folder, TObject item) => Path.Combine(folder, GetItemPath(item, false, true) + ".config");

        private uSyncAction Action(string name, bool success, ChangeType change, string? message, IEnumerable<uSyncChange>? details = null)
            => new()
            {
                Success = success,
                Name = name,
                HandlerAlias = handlerType,
                ItemType = typeof(TObject).ToString(),
                Change = change,
                Message = message,
                Details = details ?? []
            };
    }
}
