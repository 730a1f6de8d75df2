/*
 * Converts Umbraco member groups to and from a small XML element that holds only the group's key
 * and name. Lookups, saves and deletes go straight to the member group service. On import, an
 * existing group is reused when the base lookup finds one; otherwise a new unsaved group is built
 * from the file's alias, and storing it is left to SaveItem.
 */
using System;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

using uSync.Core;
using uSync.Core.Models;
using uSync.Core.Serialization;

namespace uSync.PeopleEdition.Serializers;

[SyncSerializer("5BABA7BD-4878-4585-9EC5-C391929123DA", "Member Group Serializer", "MemberGroup")]
public class MemberGroupSerializer : SyncSerializerBase<IMemberGroup>
{
    private readonly IMemberGroupService groupService;

    public MemberGroupSerializer(IEntityService entityService, ILogger<MemberGroupSerializer> logger, IMemberGroupService groupService)
        : base(entityService, logger)
    {
        this.groupService = groupService;
    }

    protected override SyncAttempt<IMemberGroup> DeserializeCore(XElement node, SyncSerializerOptions options)
    {
        // The key and name from the file are always written onto the group, including one found by
        // name or key, so both sites end up sharing a key and a renamed group takes its new name.
        var group = FindOrCreate(node);
        group.Key = node.GetKey();
        group.Name = node.GetAlias();
        return SyncAttempt<IMemberGroup>.Succeed(group.Name, group, ChangeType.Import);
    }

    /// <summary>
    /// Returns the group that the base FindItem(node) finds, or else a new in-memory group named
    /// from the Alias attribute, which is not stored until SaveItem runs.
    /// </summary>
    private IMemberGroup FindOrCreate(XElement node)
    {
        var group = FindItem(node);
        if (group is not null) return group;
        return new MemberGroup()
        {
            Name = node.GetAlias()
        };
    }

    /// <summary>
    /// Writes an element named by ItemType, e.g. one with Key set to the group key and Alias set to
    /// "VIP". The Alias holds the group name, which is the value FindItem(string) looks up by.
    /// </summary>
    protected override SyncAttempt<XElement> SerializeCore(IMemberGroup item, SyncSerializerOptions options)
    {
        var node = new XElement(ItemType,
            new XAttribute("Key", item.Key),
            new XAttribute("Alias", item.Name));

        return SyncAttempt<XElement>.SucceedIf(node is not null, item.Name, node, typeof(IMemberGroup), ChangeType.Export);
    }

    public override IMemberGroup? FindItem(string alias)
        => groupService.GetByName(alias);

    public override string ItemAlias(IMemberGroup item)
        => item.Name;

    public override void SaveItem(IMemberGroup item)
        => groupService.Save(item);

    public override void DeleteItem(IMemberGroup item)
        => groupService.Delete(item);

    public override IMemberGroup? FindItem(int id) => groupService.GetById(id);
    public override IMemberGroup? FindItem(Guid key) => groupService.GetById(key);

}
