/*
 * Syncs public access (protection) entries through uSync's handler base. Export reads every entry
 * from the public access service. Entries carry no alias or name of their own, so lookups, names
 * and paths all go through the content node each entry protects. The handler also registers for
 * saved and deleted entry notifications.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;

using uSync.BackOffice;
using uSync.BackOffice.Configuration;
using uSync.BackOffice.Services;
using uSync.BackOffice.SyncHandlers;
using uSync.Core;
using uSync.Core.Dependency;
using uSync.Expansions.Core;

namespace uSync.PeopleEdition.Handlers;

/// <summary>
/// IsTwoPass is false, so entries import in a single pass. The "protect" entity type matches the
/// Udi type the dependency checkers build.
/// </summary>
[SyncHandler("PublicAccessHandler", "PublicAccess", "PublicAccess", PeopleEdition.Priorites.PublicAccess,
       Icon = "icon-lock usync-addon-icon",
       IsTwoPass = false,
       EntityType = "protect")]
public class PublicAccessHandler
    : SyncHandlerBase<PublicAccessEntry, IPublicAccessService>,
    INotificationHandler<SavedNotification<PublicAccessEntry>>,
     INotificationHandler<DeletedNotification<PublicAccessEntry>>
{
    private readonly IPublicAccessService publicAccessService;
    private readonly CompleteManager completeManager;
    private readonly IContentService contentService;

    public override string Group => "Members";

    public PublicAccessHandler(
        IPublicAccessService publicAccessService, IEntityService entityService, ILogger<PublicAccessHandler> logger,
        IShortStringHelper shortStringHelper, AppCaches appCaches,
        IContentService contentService,
        uSyncEventService uSyncEventService, uSyncConfigService uSyncConfigService, ISyncItemFactory syncItemFactory,
        SyncFileService syncFileService, CompleteManager completeManager)
        : base(logger, entityService, appCaches, shortStringHelper, syncFileService, uSyncEventService, uSyncConfigService, syncItemFactory)
    {
        this.publicAccessService = publicAccessService;
        this.completeManager = completeManager;
        this.contentService = contentService;
    }

    /// <summary>
    /// Exports every entry the service returns, one by one; the callback is not invoked here, so no
    /// progress is reported.
    /// </summary>
    public override IEnumerable<uSyncAction> ExportAll(string folder, HandlerSettings config, SyncUpdateCallback? callback)
    {
        var entries = publicAccessService.GetAll();
        var actions = new List<uSyncAction>();

        foreach (var entry in entries)
        {
            actions.AddRange(Export(entry, folder, config));
        }

        return actions;
    }

    protected override void DeleteViaService(PublicAccessEntry item)
        => publicAccessService.Delete(item);

    /// <summary>
    /// An entry is found by id by scanning the full list from GetAll.
    /// </summary>
    protected override PublicAccessEntry? GetFromService(int id)
            => publicAccessService.GetAll().FirstOrDefault(x => x.Id == id);

    /// <summary>
    /// The key passed in is the protected content node's key, not the entry's own; an unknown node
    /// gives null.
    /// </summary>
    protected override PublicAccessEntry? GetFromService(Guid key)
    {
        var content = contentService.GetById(key);
        if (content != null)
            return publicAccessService.GetEntryForContent(content);

        return null;
    }

    protected override PublicAccessEntry? GetFromService(string alias)
        => null;

    /// <summary>
    /// Falls back to an empty name when the protected node cannot be found.
    /// </summary>
    protected override string GetItemName(PublicAccessEntry item)
    {
        var content = contentService.GetById(item.ProtectedNodeId);
        return (content is null) ? string.Empty : content.Name!;
    }

    /// <summary>
    /// Files are named after the protected node's name, or its key when useGuid is set; isFlat is
    /// not used.
    /// </summary>
    protected override string GetItemPath(PublicAccessEntry item, bool useGuid, bool isFlat)
    {
        var content = contentService.GetById(item.ProtectedNodeId);
        return (!useGuid)
            ? content.Name
            : content.Key.ToString();
    }

    /// <summary>
    /// At the root, every entry is returned as a child so the whole set is walked; other parents
    /// keep the base behaviour.
    /// </summary>
    protected override IEnumerable<IEntity> GetChildItems(int parent)
    {
        if (parent == UmbConstants.System.Root)
            return publicAccessService.GetAll().Where(x => x is not null);

        return base.GetChildItems(parent);
    }
}
