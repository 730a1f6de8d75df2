/*
 * Resolves a picked member-group tree node into a local sync item and describes the picker the
 * back office should open for it. GetEntity parses the tree id as an integer. It hands the root id
 * to the base root item, and otherwise loads the group by id to build an item whose Udi comes from
 * the group's key.
 */
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.Core.Sync;
using uSync.Expansions.Core.Dependency;
using uSync.Expansions.Core.ItemManagers;

namespace uSync.PeopleEdition.ItemManagers;

[SyncItemManager("member-group", "memberGroups")]
public class SyncMemberGroupItemPicker : SyncItemManagerEntityBase, ISyncItemManager
{
    public SyncMemberGroupItemPicker(ServiceContext services, ILogger<SyncItemManagerBase> logger) 
        : base(services, logger)
    { }

    public override SyncLocalItem? GetEntity(SyncTreeItem treeItem)
    {
        var intId = treeItem.Id.TryConvertTo<int>();
        // A non-numeric id yields null instead of throwing.
        if (!intId.Success) return null;

        if (intId.Result is UmbConstants.System.Root)
        {
            return GetRootItem(treeItem);
        }

        var item = _services.MemberGroupService.GetById(intId.Result);
        if (item is null) return null;

        // Member groups are treated as leaves, so HasChildren is always false.
        return new SyncLocalItem {
            EntityType = EntityType,
            Id = treeItem.Id,
            Name = item.Name,
            Udi = Umbraco.Cms.Core.Udi.Create(UmbConstants.UdiEntityType.MemberGroup, item.Key),
            HasChildren = false
        };
    }

    /// <summary>
    /// The same settings are returned whatever entityType is passed, and containers cannot be
    /// picked.
    /// </summary>
    public override SyncEntityInfo GetSyncInfo(string entityType)
    {
        return new SyncEntityInfo
        {
            SectionAlias = "member",
            TreeAlias = "member",
            DoNotPickContainers = true,
            PickerView = "views/common/infiniteeditors/membergrouppicker/membergrouppicker.html"
        };
    }
}
