// Stand-in for the sync framework the add-on extends (uSync.Core.Tracking): written from the add-on's
// callers only, to let it build and run; it is not the framework itself.
using System.Xml.Linq;

using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.Models.Entities;

using uSync.Core.Models;
using uSync.Core.Serialization;

namespace uSync.Core.Tracking;

/// <summary>
///  Lists what differs between a sync file and the item on the site, by serializing the site item
///  and comparing the two documents value by value.
/// </summary>
public abstract class SyncXmlTracker<TObject> : IDiscoverable
    where TObject : IEntity
{
    private readonly SyncSerializerCollection serializers;

    protected SyncXmlTracker(SyncSerializerCollection serializers)
    {
        this.serializers = serializers;
    }

    public IEnumerable<uSyncChange> GetChanges(XElement node)
    {
        var serializer = serializers.GetSerializer<TObject>();
        var item = serializer.FindItem(node);
        if (item is null)
            return [new uSyncChange { Path = node.Name.LocalName, Name = node.GetAlias(), NewValue = "New item" }];

        var changes = new List<uSyncChange>();
        Compare(serializer.Serialize(item, new SyncSerializerOptions()).Item, node, node.Name.LocalName, changes);
        return changes;
    }

    private static void Compare(XElement? current, XElement? target, string path, List<uSyncChange> changes)
    {
        var attributes = (current?.Attributes() ?? []).Concat(target?.Attributes() ?? []).Select(x => x.Name).Distinct();
        foreach (var name in attributes)
            AddIfDifferent(changes, $"{path}@{name}", current?.Attribute(name)?.Value, target?.Attribute(name)?.Value);

        if (current?.HasElements != true && target?.HasElements != true)
        {
            AddIfDifferent(changes, path, current?.Value, target?.Value);
            return;
        }

        var names = (current?.Elements() ?? []).Concat(target?.Elements() ?? []).Select(x => x.Name).Distinct();
        foreach (var name in names)
        {
            var currentElements = current?.Elements(name).ToList() ?? [];
            var targetElements = target?.Elements(name).ToList() ?? [];
            var count = Math.Max(currentElements.Count, targetElements.Count);
            for (var i = 0; i < count; i++)
            {
                Compare(currentElements.ElementAtOrDefault(i), targetElements.ElementAtOrDefault(i),
                    count > 1 ? $"{path}/{name}[{i}]" : $"{path}/{name}", changes);
            }
        }
    }

    private static void AddIfDifferent(List<uSyncChange> changes, string path, string? oldValue, string? newValue)
    {
        if (oldValue != newValue)
            changes.Add(new uSyncChange { Path = path, Name = path.Split('/', '@').Last(), OldValue = oldValue, NewValue = newValue });
    }
}
