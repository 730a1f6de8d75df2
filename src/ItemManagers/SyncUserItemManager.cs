/*
 * Maps a user tree node to a local sync item identified by email, and gives the settings for the
 * user picker. GetEntity returns null unless the id parses as an integer and a user with that id
 * exists. The Udi is created from the user's email, the same value UserSerializer writes as the
 * alias and looks users up by.
 */
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.Core.Sync;
using uSync.Expansions.Core.Dependency;
using uSync.Expansions.Core.ItemManagers;

namespace uSync.PeopleEdition.ItemManagers;

[SyncItemManager(PeopleEdition.UserEntityType)]
public class SyncUserItemManager : SyncItemManagerEntityBase, ISyncItemManager
{
    public SyncUserItemManager(ServiceContext services, ILogger<SyncItemManagerBase> logger) 
        : base(services, logger)
    { }

    public override SyncLocalItem? GetEntity(SyncTreeItem treeItem)
    {
        var id = treeItem.Id.TryConvertTo<int>();
        // Both failure cases fall through to the single null return at the end.
        if (id.Success)
        {
            var item = _services.UserService.GetUserById(id.Result);
            if (item is not null)
            {
                return new SyncLocalItem
                {
                    EntityType = EntityType,
                    Id = treeItem.Id,
                    Name = item.Name,
                    Udi = Umbraco.Cms.Core.Udi.Create(PeopleEdition.UserEntityType, item.Email)
                };
            }
        }
        return null;
    }

    /// <summary>
    /// The same picker settings are returned whatever entityType is passed.
    /// </summary>
    public override SyncEntityInfo GetSyncInfo(string entityType)
    {
        return new SyncEntityInfo
        {
            SectionAlias = "users",
            TreeAlias = "users",
            DoNotPickContainers = true,
            PickerView = "views/common/infiniteeditors/userpicker/userpicker.html"
        };

    }
}
