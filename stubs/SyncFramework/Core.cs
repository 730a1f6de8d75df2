// Stand-in for the sync framework the add-on extends (uSync.Core): written from the add-on's callers
// only, to let it build and run; it is not the framework itself.
using System.Xml.Linq;

using Microsoft.Extensions.DependencyInjection;

using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Extensions;

using uSync.Core.Serialization;
using uSync.Core.Tracking;

namespace uSync.Core
{
    public enum ChangeType { NoChange, Create, Import, Export, Update, Delete, Fail, ImportFail, Information }

    public enum SyncActionType { None, Delete }

    /// <summary>The outcome of serializing or deserializing one item.</summary>
    public class SyncAttempt<TObject>
    {
        public bool Success { get; private init; }
        public string? Name { get; private init; }
        public TObject? Item { get; private init; }
        public Type? ItemType { get; private init; }
        public ChangeType Change { get; private init; }
        public string? Message { get; private init; }
        public bool Saved { get; private init; }

        public static SyncAttempt<TObject> Succeed(string? name, TObject item, ChangeType change)
            => Succeed(name, item, typeof(TObject), change);

        public static SyncAttempt<TObject> Succeed(string? name, TObject item, ChangeType change, string message, bool saved)
            => new() { Success = true, Name = name, Item = item, ItemType = typeof(TObject), Change = change, Message = message, Saved = saved };

        public static SyncAttempt<TObject> Succeed(string? name, TObject item, Type itemType, ChangeType change)
            => new() { Success = true, Name = name, Item = item, ItemType = itemType, Change = change };

        public static SyncAttempt<TObject> SucceedIf(bool condition, string? name, TObject? item, Type itemType, ChangeType change)
            => new() { Success = condition, Name = name, Item = item, ItemType = itemType, Change = condition ? change : ChangeType.Fail };

        public static SyncAttempt<TObject> Fail(string? name, TObject? item, ChangeType change, string message)
            => new() { Name = name, Item = item, ItemType = typeof(TObject), Change = change, Message = message };

        public static SyncAttempt<TObject> Fail(string? name, ChangeType change, string message)
            => Fail(name, default, change, message);
    }

    /// <summary>Hands out the registered serializers and trackers for an item type.</summary>
    public interface ISyncItemFactory
    {
        ISyncSerializer<TObject> GetSerializer<TObject>(string name);

        SyncSerializerBase<TObject> GetSerializer<TObject>() where TObject : IEntity;

        IEnumerable<SyncXmlTracker<TObject>> GetTrackers<TObject>() where TObject : IEntity;
    }

    public class SyncItemFactory(SyncSerializerCollection serializers, IServiceProvider services) : ISyncItemFactory
    {
        public ISyncSerializer<TObject> GetSerializer<TObject>(string name) => serializers.GetSerializer<TObject>(name);

        public SyncSerializerBase<TObject> GetSerializer<TObject>() where TObject : IEntity => serializers.GetSerializer<TObject>();

        public IEnumerable<SyncXmlTracker<TObject>> GetTrackers<TObject>() where TObject : IEntity
            => services.GetServices<SyncXmlTracker<TObject>>();
    }

    public static class uSyncConstants
    {
        public static class Xml
        {
            public const string Key = "Key";
            public const string Alias = "Alias";
            public const string Info = "Info";
            public const string Empty = "Empty";
        }
    }

    /// <summary>Tells what the running Umbraco supports.</summary>
    public class uSyncCapabilityChecker
    {
        public bool HasGroupLanguagePermissions
            => typeof(IUserGroup).GetProperty(nameof(IUserGroup.AllowedLanguages)) is not null;
    }

    public static class XElementExtensions
    {
        public static Guid GetKey(this XElement node) => node.Attribute(uSyncConstants.Xml.Key).ValueOrDefault(Guid.Empty);

        public static string GetAlias(this XElement node) => node.Attribute(uSyncConstants.Xml.Alias).ValueOrDefault(string.Empty);

        public static TValue ValueOrDefault<TValue>(this XElement? node, TValue defaultValue) => ConvertOrDefault(node?.Value, defaultValue);

        public static TValue ValueOrDefault<TValue>(this XAttribute? attribute, TValue defaultValue) => ConvertOrDefault(attribute?.Value, defaultValue);

        private static TValue ConvertOrDefault<TValue>(string? value, TValue defaultValue)
        {
            if (string.IsNullOrEmpty(value)) return defaultValue;
            var attempt = value.TryConvertTo<TValue>();
            return attempt.Success && attempt.Result is not null ? attempt.Result : defaultValue;
        }

        /// <summary>A marker file for an item that has been deleted.</summary>
        public static XElement MakeEmpty(Guid key, SyncActionType change, string? alias)
            => new(uSyncConstants.Xml.Empty,
                new XAttribute(uSyncConstants.Xml.Key, key),
                new XAttribute(uSyncConstants.Xml.Alias, alias ?? string.Empty),
                new XAttribute("Change", change));
    }

    public static class uSyncStringExtensions
    {
        /// <summary>A hash that is the same in every process (string.GetHashCode is not).</summary>
        public static int GetDeterministicHashCode(this string value)
        {
            unchecked
            {
                var hash = 17;
                foreach (var c in value) hash = hash * 31 + c;
                return hash;
            }
        }
    }
}

namespace uSync.Core.Models
{
    /// <summary>One difference between a sync file and the site.</summary>
    public class uSyncChange
    {
        public string Path { get; init; } = string.Empty;
        public string? Name { get; init; }
        public string? OldValue { get; init; }
        public string? NewValue { get; init; }

        public static uSyncChange NoChange(string path, string? name) => new() { Path = path, Name = name };
    }
}

namespace uSync.Core.Cache
{
    /// <summary>
    /// Empty here, whereas uSync's entity cache holds looked-up entities for reuse during a sync.
    /// </summary>
    public class SyncEntityCache { }
}

namespace uSync.Core.Mapping
{
    /// <summary>Property value mappers; none are needed for the people items.</summary>
    public class SyncValueMapperCollection { }
}
