// Stand-in for the sync framework the add-on extends (uSync.Core.Serialization): written from the
// add-on's callers only, to let it build and run; it is not the framework itself.
using System.Reflection;
using System.Xml.Linq;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;

using uSync.Core.Mapping;
using uSync.Core.Models;

namespace uSync.Core.Serialization
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SyncSerializerAttribute(string id, string name, string itemType) : Attribute
    {
        public Guid Id { get; } = Guid.Parse(id);
        public string Name { get; } = name;
        public string ItemType { get; } = itemType;
        public bool IsTwoPass { get; set; }
    }

    /// <summary>
    /// SyncSerializerOptions is empty in this stub; in uSync it carries the serializer flags and
    /// settings that serializers read.
    /// </summary>
    public class SyncSerializerOptions { }

    /// <summary>The serializers the host registered, by item type.</summary>
    public class SyncSerializerCollection(IServiceProvider services)
    {
        public ISyncSerializer<TObject> GetSerializer<TObject>(string name)
            => services.GetServices<ISyncSerializer<TObject>>()
                .First(x => x.GetType().GetCustomAttribute<SyncSerializerAttribute>()?.Name == name);

        public SyncSerializerBase<TObject> GetSerializer<TObject>() where TObject : IEntity
            => services.GetRequiredService<SyncSerializerBase<TObject>>();
    }

    public interface ISyncSerializer<TObject> : IDiscoverable
    {
        TObject? FindItem(XElement node);
    }

    public interface ISyncContentSerializer<TObject> : ISyncSerializer<TObject>
    {
        string GetItemPath(TObject item);
    }

    public abstract class SyncSerializerBase<TObject> : ISyncSerializer<TObject>
        where TObject : IEntity
    {
        protected readonly IEntityService entityService;
        protected readonly ILogger logger;

        protected SyncSerializerBase(IEntityService entityService, ILogger logger)
        {
            this.entityService = entityService;
            this.logger = logger;
            ItemType = GetType().GetCustomAttribute<SyncSerializerAttribute>()!.ItemType;
        }

        protected string ItemType { get; }

        public SyncAttempt<XElement> Serialize(TObject item, SyncSerializerOptions options) => SerializeCore(item, options);

        /// <summary>Reads the item from the file and saves it when that worked.</summary>
        public SyncAttempt<TObject> Deserialize(XElement node, SyncSerializerOptions options)
        {
            if (!IsValid(node))
                return SyncAttempt<TObject>.Fail(node.GetAlias(), ChangeType.Fail, "Invalid sync file");

            var attempt = DeserializeCore(node, options);
            if (attempt.Success && attempt.Item is not null)
                SaveItem(attempt.Item);
            return attempt;
        }

        public virtual SyncAttempt<TObject> DeserializeSecondPass(TObject item, XElement node, SyncSerializerOptions options)
            => SyncAttempt<TObject>.Succeed(ItemAlias(item), item, ChangeType.NoChange);

        public virtual SyncAttempt<XElement> SerializeEmpty(TObject item, SyncActionType change, string alias)
            => SyncAttempt<XElement>.Succeed(alias, XElementExtensions.MakeEmpty(ItemKey(item), change, alias), typeof(TObject), ChangeType.Delete);

        public virtual bool IsValid(XElement node) => node.GetKey() != Guid.Empty;

        public TObject? FindItem(XElement node) => FindItem(node.GetKey()) ?? FindItem(node.GetAlias());

        public abstract TObject? FindItem(int id);

        public abstract TObject? FindItem(Guid key);

        public abstract TObject? FindItem(string alias);

        public abstract string ItemAlias(TObject item);

        public virtual Guid ItemKey(TObject item) => item.Key;

        public abstract void SaveItem(TObject item);

        public abstract void DeleteItem(TObject item);

        protected abstract SyncAttempt<XElement> SerializeCore(TObject item, SyncSerializerOptions options);

        protected abstract SyncAttempt<TObject> DeserializeCore(XElement node, SyncSerializerOptions options);
    }
}

namespace uSync.Core.Serialization.Serializers
{
    /// <summary>Shared parts of the serializers for content-like items (info block and properties).</summary>
    public abstract class ContentSerializerBase<TObject> : SyncSerializerBase<TObject>
        where TObject : IContentBase
    {
        /// <summary>
        /// This stub ignores the localization, relation and short string services, the object type
        /// and the value mappers, and passes only the entity service and logger on; uSync's content
        /// serializer base keeps them for its own work.
        /// </summary>
        protected ContentSerializerBase(IEntityService entityService, ILocalizationService localizationService,
            IRelationService relationService, IShortStringHelper shortStringHelper, ILogger logger,
            UmbracoObjectTypes umbracoObjectType, SyncValueMapperCollection syncMappers)
            : base(entityService, logger)
        { }

        protected abstract XElement InitializeNode(TObject item, string typeName, SyncSerializerOptions options);

        protected virtual XElement SerializeInfo(TObject item, SyncSerializerOptions options)
            => new(uSyncConstants.Xml.Info, new XElement("NodeName", new XAttribute("Default", item.Name ?? string.Empty)));

        /// <summary>
        /// This stub writes each property as one invariant value through ToString; uSync writes
        /// values per culture and segment and passes them through the value mappers.
        /// </summary>
        protected XElement SerializeProperties(TObject item, SyncSerializerOptions options)
            => new("Properties", item.Properties.Select(x => new XElement(x.Alias, x.GetValue()?.ToString())));

        protected void DeserializeBase(TObject item, XElement node, SyncSerializerOptions options)
        {
            var key = node.GetKey();
            if (key != Guid.Empty && item.Key != key) item.Key = key;

            var name = node.Element(uSyncConstants.Xml.Info)?.Element("NodeName")?.Attribute("Default").ValueOrDefault(string.Empty);
            if (!string.IsNullOrEmpty(name) && item.Name != name) item.Name = name;
        }

        protected void DeserializeProperties(TObject item, XElement node, SyncSerializerOptions options)
        {
            foreach (var property in node.Element("Properties")?.Elements() ?? [])
            {
                if (item.HasProperty(property.Name.LocalName))
                    item.SetValue(property.Name.LocalName, property.Value);
            }
        }

        protected abstract Attempt<TObject?> FindOrCreate(XElement node);

        protected abstract Attempt<TObject?> CreateItem(string alias, ITreeEntity? parent, string itemType);

        protected abstract TObject? FindAtRoot(string alias);

        protected abstract uSyncChange HandleTrashedState(TObject item, bool trashed, Guid restoreParentKey);

        public override TObject? FindItem(string alias) => FindAtRoot(alias);
    }

    /// <summary>
    ///  Finds pages for the items that point at them. The add-on does not sync pages, so this only
    ///  locates them and names their path.
    /// </summary>
    [SyncSerializer("0F6D2A7E-3C4B-4E8A-9B1D-5A7C2E9F4B10", "ContentSerializer", "Content")]
    public class ContentSerializer(IContentService contentService, IEntityService entityService) : ISyncContentSerializer<IContent>
    {
        public string GetItemPath(IContent item)
            => string.Join("/", item.Path.Split(',').Select(int.Parse).Where(id => id > 0)
                .Select(id => contentService.GetById(id)?.Name));

        public IContent? FindItem(XElement node)
        {
            var item = contentService.GetById(node.GetKey());
            if (item is not null) return item;

            var alias = node.GetAlias();
            var entity = entityService.GetAll(UmbracoObjectTypes.Document).FirstOrDefault(x => x.Name == alias);
            return entity is null ? null : contentService.GetById(entity.Id);
        }
    }
}
