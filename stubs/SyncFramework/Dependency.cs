// Stand-in for the sync framework the add-on extends (uSync.Core.Dependency and
// uSync.Expansions.Core.Dependency): written from the add-on's callers only, to let it build and
// run; it is not the framework itself.
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

using uSync.Core.Cache;
using uSync.Core.Dependency;
using uSync.Core.Mapping;

namespace uSync.Core.Dependency
{
    [Flags]
    public enum DependencyFlags
    {
        None = 0,
        IncludeProperties = 1,
        IncludeProtection = 2
    }

    /// <summary>Where a kind of item comes in the publishing order (lower goes first).</summary>
    public static class DependencyOrders
    {
        public const int Media = 200;
        public const int MemberTypes = 300;
    }

    public class uSyncDependency
    {
        public string? Name { get; set; }
        public int Order { get; set; }
        public Udi? Udi { get; set; }
        public DependencyFlags Flags { get; set; }
    }

    public interface ISyncDependencyChecker<TObject> : IDiscoverable
    {
        UmbracoObjectTypes ObjectType { get; }

        IEnumerable<uSyncDependency> GetDependencies(TObject item, DependencyFlags flags);
    }
}

namespace uSync.Expansions.Core.Dependency
{
    /// <summary>Shared parts of the checkers for content-like items.</summary>
    public abstract class ContentBaseChecker
    {
        private readonly UmbracoObjectTypes contentTypeObjectType;

        protected ContentBaseChecker(IEntityService entityService, UmbracoObjectTypes contextType,
            SyncEntityCache entityCache, Lazy<SyncValueMapperCollection> mappers)
        {
            contentTypeObjectType = contextType;
        }

        public UmbracoObjectTypes ObjectType { get; protected set; }

        /// <summary>A dependency on the item's content type.</summary>
        protected uSyncDependency? CalcDocTypeDependency(IContentBase item) => new()
        {
            Name = item.ContentType.Alias,
            Order = DependencyOrders.MemberTypes,
            Udi = Udi.Create(ObjectTypes.GetUdiType(contentTypeObjectType), item.ContentType.Key),
            Flags = DependencyFlags.IncludeProperties
        };

        protected abstract IContentBase? GetItemById(int id);
    }
}

namespace uSync.Expansions.Core.Extensions
{
    public static class DependencyFlagsExtensions
    {
        public static bool Contains(this DependencyFlags flags, DependencyFlags flag) => (flags & flag) == flag;
    }
}
