/*
 * Exports Umbraco member groups through the uSync handler pipeline, taking every group from the
 * member group service instead of walking an entity tree. ExportAll loops over the groups, reports
 * progress through the callback and collects the actions that each Export call returns. The path
 * and name overrides make each group's file name come from its name.
 */
using Microsoft.Extensions.Logging;


using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;

using uSync.BackOffice;
using uSync.BackOffice.Configuration;
using uSync.BackOffice.Services;
using uSync.BackOffice.SyncHandlers;
using uSync.Core;

namespace uSync.PeopleEdition.Handlers;

[SyncHandler("MemberGroupHandler", "MemberGroups", "MemberGroups", PeopleEdition.Priorites.MemberGroups,
    Icon = "icon-users usync-addon-icon",
    IsTwoPass = false,
    EntityType = "member-group")]
public class MemberGroupHandler : SyncHandlerBase<IMemberGroup, IMemberService>, ISyncHandler
{
    /// <summary>
    /// Supplies the groups that ExportAll lists. The base class is typed to IMemberService, so
    /// listing groups goes through this separate service.
    /// </summary>
    private readonly IMemberGroupService groupService;

    public override string Group => "Members";

    public MemberGroupHandler(
        IMemberGroupService groupService,
        IEntityService entityService,
        ILogger<MemberGroupHandler> logger,
        IShortStringHelper shortStringHelper,
        AppCaches appCaches,
        uSyncEventService uSyncEventService,
        uSyncConfigService uSyncConfigService,
        ISyncItemFactory syncItemFactory,
        SyncFileService syncFileService)
        : base(logger, entityService, appCaches, shortStringHelper, syncFileService, uSyncEventService, uSyncConfigService, syncItemFactory)
    {
        this.groupService = groupService;
    }

    public override IEnumerable<uSyncAction> ExportAll(string folder, HandlerSettings config, SyncUpdateCallback callback)
    {
        var actions = new List<uSyncAction>();

        var items = groupService.GetAll().ToList();
        int count = 0;

        foreach (var item in items)
        {
            // The count rises before the null check, so skipped null entries still move progress
            // toward items.Count.
            count++;

            if (item is not null)
            {
                callback?.Invoke(item.Name, count, items.Count);
                actions.AddRange(Export(item, folder, config));
            }
        }

        // A final one-of-one tick marks the run as complete for whoever receives the progress.
        callback?.Invoke("done", 1, 1);

        return actions;
    }

    /// <summary>
    /// The file name is the group name made file-safe, and useGuid and isFlat are ignored, so the
    /// file follows the group's name rather than its key.
    /// </summary>
    protected override string GetItemPath(IMemberGroup item, bool useGuid, bool isFlat)
        => item.Name.ToSafeFileName(shortStringHelper);

    protected override string GetItemName(IMemberGroup item) => item.Name;
}
