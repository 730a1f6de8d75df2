/*
 * Syncs Umbraco members, naming their files by Guid key and finding them by id, key or email. When
 * the "people" licence check fails, each stage is capped at ten items. Export and report run the
 * base pipeline, then cut the action list to ten and append one information-type failure. Child
 * walks and the import file list are cut the same way, and ShouldImport refuses every node, so an
 * unlicensed run imports nothing.
 */
using Microsoft.Extensions.Logging;

using System.Xml.Linq;

using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using uSync.BackOffice;
using uSync.BackOffice.Configuration;
using uSync.BackOffice.Services;
using uSync.BackOffice.SyncHandlers;

using uSync.Core;

using uSync.Expansions.Core;

namespace uSync.PeopleEdition.Handlers;

[SyncHandler("MemberHandler", "Members", "Members", PeopleEdition.Priorites.Members,
    Icon = "icon-user usync-addon-icon",
    IsTwoPass = true,
    EntityType = "member")]
public class MemberHandler : SyncHandlerBase<IMember, IMemberService>, ISyncHandler
{
    private readonly IMemberService _memberService;
    /// <summary>
    /// Consulted on every call through IsLicenced, so licence state is never cached between stages.
    /// </summary>
    private readonly CompleteManager _licenceManager;

    public override string Group => "Members";

    public MemberHandler(
        IMemberService memberService,
        CompleteManager completeManager,
        IEntityService entityService,
        ILogger<MemberHandler> logger,
        IShortStringHelper shortStringHelper,
        AppCaches appCaches,
        uSyncEventService uSyncEventService,
        uSyncConfigService uSyncConfigService,
        ISyncItemFactory syncItemFactory,
        SyncFileService syncFileService)
        : base(logger, entityService, appCaches, shortStringHelper, syncFileService, uSyncEventService, uSyncConfigService, syncItemFactory)
    {
        this._memberService = memberService;
        _licenceManager = completeManager;
    }

    /// <summary>
    /// Every limiting branch in this handler asks this again rather than reusing an earlier answer.
    /// </summary>
    private bool IsLicenced() => _licenceManager.IsValid("people", PeopleEdition.AppVersion);

    protected override IEnumerable<IEntity> GetChildItems(int parent)
    {
        var items = base.GetChildItems(parent);
        
        // The cap applies per parent, not overall. With 25 members under one parent, only the
        // first 10 are returned for it.
        if (IsLicenced()) return items;

        // limited 10
        return items.Take(10);
    }

    public override IEnumerable<uSyncAction> ExportAll(string folder, HandlerSettings config, SyncUpdateCallback callback)
    {
        // The result is materialised so it can be sliced. When unlicensed, the caller gets at most
        // ten real actions plus the appended failure, eleven entries in all.
        var actions = base.ExportAll(folder, config, callback).ToList();

        if (!IsLicenced())
        {
            // limit to 10. 
            var results = actions.Take(10).ToList();
            results.Add(uSyncAction.Fail("Members", handlerType, typeof(IMember).ToString(),
                ChangeType.Information, "Unlicenced, limited to 10 members", new InvalidOperationException("Unlicenced")));

            return results;
        }
        return actions;
    }

    /// <summary>
    /// The node and config are not consulted at all. Unlicensed, every node is refused, so the
    /// ten-file cap in GetImportFiles bounds what is read, not what is imported.
    /// </summary>
    protected override bool ShouldImport(XElement node, HandlerSettings config)
    {
        return IsLicenced();
    }

    protected override IEnumerable<string> GetImportFiles(string folder)
    {
        // if we are unlicence only use first 10 files
        var items = syncFileService.GetFiles(folder, "*.config");
        if (!IsLicenced())
        {
            return items.Take(10);
        }
        return items;

    }

    /// <summary>
    /// Mirrors ExportAll: the same ten-action cap and the same appended information failure.
    /// </summary>
    public override IEnumerable<uSyncAction> ReportFolder(string folder, HandlerSettings config, SyncUpdateCallback callback)
    {
        var actions = base.ReportFolder(folder, config, callback).ToList();

        if (!IsLicenced())
        {
            // limit to 10. 
            var results = actions.Take(10).ToList();
            results.Add(uSyncAction.Fail("Members", handlerType, typeof(IMember).ToString(),
                ChangeType.Information, "Unlicenced, limited to 10 members", new InvalidOperationException("Unlicenced")));

            return results;
        }
        return actions;

    }

    protected override void DeleteViaService(IMember item) => _memberService.Delete(item);

    protected override IMember? GetFromService(int id) => _memberService.GetById(id);

    protected override IMember? GetFromService(Guid key) => _memberService.GetByKey(key);

    /// <summary>
    /// The alias form of lookup treats the string as an email address.
    /// </summary>
    protected override IMember? GetFromService(string alias)
        => _memberService.GetByEmail(alias);

    /// <summary>
    /// Files are named by the member's Guid, whatever useGuid and isFlat say, so renaming a member
    /// never changes its file path.
    /// </summary>
    protected override string GetItemPath(IMember item, bool useGuid, bool isFlat) => item.Key.ToString();

    protected override string GetItemName(IMember item) => item.Name;
}
