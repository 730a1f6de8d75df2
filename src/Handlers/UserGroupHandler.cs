/*
 * Syncs backoffice user groups, using each group's alias both for file names and for lookups by
 * alias. Export walks every group from the user service and reports progress as it goes. Lookup by
 * key always returns null, so groups are matched by id or alias. Imports run in two passes.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;

using uSync.BackOffice;
using uSync.BackOffice.Configuration;
using uSync.BackOffice.Services;
using uSync.BackOffice.SyncHandlers;
using uSync.Core;

namespace uSync.PeopleEdition.Handlers;

[SyncHandler("UserGroupHandler", "UserGroups", "UserGroups", PeopleEdition.Priorites.UserGroups,
    Icon = "icon-users usync-addon-icon",
    IsTwoPass = true,
    EntityType = "user-group")]
public class UserGroupHandler : SyncHandlerBase<IUserGroup, IUserService>,
    INotificationHandler<DeletedNotification<IUserGroup>>
{
    private readonly IUserService userService;

    public override string Group => "Users";

    public UserGroupHandler(
        IUserService userService, IEntityService entityService, ILogger<UserGroupHandler> logger,
        IShortStringHelper shortStringHelper, AppCaches appCaches,
        uSyncEventService uSyncEventService, uSyncConfigService uSyncConfigService, ISyncItemFactory syncItemFactory,
        SyncFileService syncFileService)
        : base(logger, entityService, appCaches, shortStringHelper, syncFileService, uSyncEventService, uSyncConfigService, syncItemFactory)
    {
        this.userService = userService;
    }

    /// <summary>
    /// The counter i advances even for null groups, so progress positions stay aligned with the
    /// list count. For example, the third of five groups reports 3 of 5, and a final "done" call
    /// with 1 of 1 marks completion.
    /// </summary>
    public override IEnumerable<uSyncAction> ExportAll(string folder, HandlerSettings config, SyncUpdateCallback? callback)
    {
        var actions = new List<uSyncAction>();
        var i = 0;
        var groups = userService.GetAllUserGroups().ToList();
        foreach (var group in groups)
        {
            i++;
            if (group is not null)
            {
                callback?.Invoke(group.Name!, i, groups.Count);
                actions.AddRange(Export(group, folder, config));
            }
        }

        callback?.Invoke("done", 1, 1);
        return actions;
    }

    protected override void DeleteViaService(IUserGroup item)
        => userService.DeleteUserGroup(item);

    protected override IUserGroup? GetFromService(int id)
        => userService.GetUserGroupById(id);

    /// <summary>
    /// No key lookup is offered, so matching relies on the alias or id overloads.
    /// </summary>
    protected override IUserGroup? GetFromService(Guid key)
        => null;

    protected override IUserGroup? GetFromService(string alias)
        => userService.GetUserGroupByAlias(alias);

    protected override string GetItemName(IUserGroup item)
        => item.Name!;

    /// <summary>
    /// The path is the alias run through ToSafeFileName, so it is the same whether useGuid or
    /// isFlat is set.
    /// </summary>
    protected override string GetItemPath(IUserGroup item, bool useGuid, bool isFlat)
        => item.Alias.ToSafeFileName(shortStringHelper);
}
