/*
 * Syncs backoffice users, using email as name, file path and alias lookup. A licence check gates
 * every stage. Without a valid "people" licence, export stops at 10 users, import reads at most 10
 * files, and ShouldImport rejects every node. Both export and report also append an informational
 * failure action. With a licence, export and key lookup read one page of up to 2000 users.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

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
using uSync.Expansions.Core;

namespace uSync.PeopleEdition.Handlers;

[SyncHandler("UserHandler", "Users", "Users", PeopleEdition.Priorites.Users,
    Icon = "icon-user-female usync-addon-icon",
    EntityType = "user")]
public class UserHandler : SyncHandlerBase<IUser, IUserService>,
    INotificationHandler<SavedNotification<IUser>>,
    INotificationHandler<DeletedNotification<IUser>>
{
    private readonly CompleteManager _licenceManager;

    private readonly IUserService _userService;

    public override string Group => "Users";

    public UserHandler(
        IUserService userService, CompleteManager licenceManager,
        IEntityService entityService, ILogger<UserHandler> logger, IShortStringHelper shortStringHelper, AppCaches appCaches,
        uSyncEventService uSyncEventService, uSyncConfigService uSyncConfigService, ISyncItemFactory syncItemFactory,
        SyncFileService syncFileService)
        : base(logger, entityService, appCaches, shortStringHelper, syncFileService, uSyncEventService, uSyncConfigService, syncItemFactory)
    {
        _userService = userService;
        _licenceManager = licenceManager;
    }

    /// <summary>
    /// Evaluated again in each method that calls it, checking the "people" licence against the
    /// current app version.
    /// </summary>
    private bool IsLicenced() => _licenceManager.IsValid("people", PeopleEdition.AppVersion);

    public override IEnumerable<uSyncAction> ExportAll(string folder, HandlerSettings config, SyncUpdateCallback? callback)
    {
        var actions = new List<uSyncAction>();

        var licensed = IsLicenced();

        // One page starting at index 0 is read, so even with a licence only the first 2000 users
        // are exported; for example, 2500 users export as 2000.
        var take = 2000;
        if (!licensed)
            take = 10;

        var users = _userService.GetAll(0, take, out var _).ToList();
        var i = 0;

        foreach (var user in users)
        {
            i++;
            if (user is not null)
            {
                callback?.Invoke(user.Name!, i, users.Count);
                actions.AddRange(Export(user, folder, config));
            }
        }

        callback?.Invoke("done", 1, 1);

        // The failure action records the limit in the results and does not undo the exports
        // already done.
        if (!licensed)
        {
            actions.Add(uSyncAction.Fail("Users", handlerType, typeof(IUser).ToString(),
                ChangeType.Information, "Unlicenced, limited to 10 Users", new InvalidOperationException("Unlicenced")));
        }

        return actions;
    }

    /// <summary>
    /// Only the first 10 *.config files are kept when unlicensed, in the order the file service
    /// returns them.
    /// </summary>
    protected override IEnumerable<string> GetImportFiles(string? folder)
    {
        var results = syncFileService.GetFiles(folder, "*.config");
        if (!IsLicenced())
            return results.Take(10);

        return results;
    }

    /// <summary>
    /// Even the 10 files allowed through are rejected here when unlicensed, so no user is imported
    /// without a licence.
    /// </summary>
    protected override bool ShouldImport(XElement node, HandlerSettings config) => IsLicenced();

    /// <summary>
    /// The base report runs first and is materialised into a list so the licence notice can be
    /// appended at the end.
    /// </summary>
    public override IEnumerable<uSyncAction> ReportFolder(string? folder, HandlerSettings config, SyncUpdateCallback? callback)
    {
        var report = base.ReportFolder(folder, config, callback).ToList();

        if (!IsLicenced())
        {
            report.Add(uSyncAction.Fail("Users", handlerType, typeof(IUser).ToString(),
                    ChangeType.Information, "Unlicenced, limited to 10 Users", new InvalidOperationException("Unlicenced")));
        }

        return report;
    }

    #region handler items

    protected override void DeleteViaService(IUser item)
        => _userService.Delete(item);

    protected override IUser? GetFromService(int id)
        => _userService.GetUserById(id);

    /// <summary>
    /// Key lookup searches the same first page of up to 2000 users that export reads.
    /// </summary>
    protected override IUser? GetFromService(Guid key)
        => _userService.GetAll(0, 2000, out _).FirstOrDefault(x => x.Key == key);

    protected override IUser? GetFromService(string alias)
        => _userService.GetByEmail(alias);

    protected override string GetItemName(IUser item)
        => item.Email;

    protected override string GetItemPath(IUser item, bool useGuid, bool isFlat)
        => item.Email.ToSafeFileName(shortStringHelper);

    #endregion
}
