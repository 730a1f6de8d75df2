/*
 * Turns a user-group tree node into a local sync item and supplies the user-group picker settings.
 * GetEntity needs a numeric id and loads the group through the user service. It builds the Udi
 * from the group's alias, not its key, using the add-on's user-group entity type.
 */
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.Core.Sync;
using uSync.Expansions.Core.Dependency;
using uSync.Expansions.Core.ItemManagers;

namespace uSync.PeopleEdition.ItemManagers;

[SyncItemManager("user-group")]
public class SyncUserGroupItemManager : SyncItemManagerEntityBase, ISyncItemManager
{
    public SyncUserGroupItemManager(ServiceContext services, ILogger<SyncItemManagerBase> logger)
        : base(services, logger)
    { }

    public override SyncLocalItem? GetEntity(SyncTreeItem treeItem)
    {
        var userGroupId = treeItem.Id.TryConvertTo<int>();
        if (userGroupId.Success is false) return null;

        // Unlike the member-group picker, there is no root branch: any id that parses goes
        // straight to the user service.
        var userGroup = _services.UserService.GetUserGroupById(userGroupId.Result);
        if (userGroup is null) return null;

        // HasChildren is left at its default.
        return new SyncLocalItem
        {
            EntityType = EntityType,
            Id = treeItem.Id,
            Name = userGroup.Name,
            Udi = Udi.Create(PeopleEdition.UserGroupEntityType, userGroup.Alias),
        };
    }

    /// <summary>
    /// entityType is ignored. The picker targets the userTypes tree inside the users section.
    /// </summary>
    public override SyncEntityInfo GetSyncInfo(string entityType)
    {
        return new SyncEntityInfo {
            SectionAlias = "users",
            TreeAlias = "userTypes",
            DoNotPickContainers = true,
            PickerView = "views/common/infiniteeditors/usergrouppicker/usergrouppicker.html"
        };
    }
}
