/*
 * Runs each job of the add-on end to end on TestSite instances. Most tests export with one handler
 * from a full site into a folder, then import that folder into a bare site whose pages and
 * languages have other ids. A passing test therefore shows that items are matched by key, alias or
 * name rather than by id. The other tests read a report, the dependency checkers or the item
 * managers straight from a site's services, or check the files written when items are saved and
 * deleted. Each site owns a temporary folder and is disposed by using, which deletes that folder.
 */
using System.Xml.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Manifest;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using File = System.IO.File;

using Microsoft.Extensions.DependencyInjection;

using uSync.BackOffice.Models;
using uSync.BackOffice.SyncHandlers;
using uSync.Core;
using uSync.Core.Dependency;
using uSync.Core.Sync;
using uSync.PeopleEdition.Handlers;
using uSync.PeopleEdition.ItemManagers;

namespace uSync.PeopleEdition.Tests;

/// <summary>One test for each job in shared/JOBS.md, in its order.</summary>
public class JobTests
{
    [Fact]
    public void Load_lists_the_add_on_its_manifest_udi_types_and_handlers()
    {
        // With the add-on's builder extension passed to compose, the site must register the
        // add-on, its package manifest, its UDI types and its five handlers.
        using var site = new TestSite(compose: builder => builder.AdduSyncPeople());

        Assert.Contains(site.Services.GetServices<ISyncAddOn>(), x => x is PeopleEdition);

        var manifests = new List<PackageManifest>();
        // The filters run over an empty list, so any manifest found afterwards was added by them;
        // exactly one must be named uSync PeopleEdition and carry the add-on's AppVersion.
        site.Get<ManifestFilterCollection>().Filter(manifests);
        Assert.Equal(PeopleEdition.AppVersion, Assert.Single(manifests, x => x.PackageName == "uSync PeopleEdition").Version);

        // Users and user groups are named by strings in their UDIs, while a protect UDI carries a
        // GUID, written here in N format (32 hex digits, no dashes).
        Assert.IsType<StringUdi>(UdiParser.Parse("umb://user/eve"));
        Assert.IsType<StringUdi>(UdiParser.Parse("umb://user-group/editor"));
        Assert.IsType<GuidUdi>(UdiParser.Parse($"umb://protect/{Guid.NewGuid():N}"));

        // Sorted by Priority, the handlers must come in exactly this order: each group handler
        // ahead of the handler for its people, and public access last.
        Assert.Equal(["UserGroupHandler", "UserHandler", "MemberGroupHandler", "MemberHandler", "PublicAccessHandler"],
            site.Services.GetServices<ISyncHandler>().OrderBy(x => x.Priority).Select(x => x.Alias));
    }

    [Fact]
    public void Member_groups_import_creates_a_missing_group_with_the_files_key()
    {
        using var source = new TestSite();
        using var target = new TestSite(bare: true);
        var (_, folder) = source.Export<MemberGroupHandler>();

        // The bare target has no member groups, so Gold is created there; the assertion below
        // shows it takes the key written in the file, not a new one.
        target.Import<MemberGroupHandler>(folder);

        Assert.Equal(source.Get<IMemberGroupService>().GetByName("Gold")!.Key,
            target.Get<IMemberGroupService>().GetByName("Gold")!.Key);

        var gold = source.Get<IMemberGroupService>().GetByName("Gold")!;
        gold.Name = "Platinum";
        source.Get<IMemberGroupService>().Save(gold);
        // Deleting the folder before exporting again means the second import sees only the renamed
        // group. The target must then hold Platinum and Silver with no Gold left, so the file
        // updated the group with that key instead of adding another.
        Directory.Delete(folder, true);
        source.Export<MemberGroupHandler>();
        target.Import<MemberGroupHandler>(folder);
        Assert.Equal(["Platinum", "Silver"], target.Get<IMemberGroupService>().GetAll().Select(x => x.Name).Order());
    }

    [Fact]
    public void Members_unlicensed_export_ten_and_import_nothing()
    {
        using var source = new TestSite();
        var members = source.Get<IMemberService>();
        // These nine members join the ones site.json already gives the source, so there are more
        // than ten to export. Only ten files may be written, and the last action must report the
        // limit.
        for (var i = 0; i < 9; i++)
            members.Save(members.CreateMember($"m{i}", $"m{i}@example.com", $"Member {i}", "member"));

        var (actions, folder) = source.Export<MemberHandler>();

        Assert.Equal(10, Directory.GetFiles(folder).Length);
        Assert.Equal((ChangeType.Information, "Unlicenced, limited to 10 members"), (actions[^1].Change, actions[^1].Message));

        using var target = new TestSite(bare: true);
        // Even those ten files create no member in the bare target, which starts without members.
        target.Import<MemberHandler>(folder);
        Assert.Empty(target.Cms.Members);
    }

    [Fact]
    public void User_groups_keep_sections_start_node_permissions_and_languages()
    {
        using var source = new TestSite();
        var users = source.Get<IUserService>();
        var editor = users.GetUserGroupByAlias("editor")!;
        var page = source.Cms.Pages.Single(x => x.Name == "Members area");
        // The start node, the language and the permission letters on the page are all set through
        // the source's own ids.
        editor.StartContentId = page.Id;
        editor.AddAllowedLanguage(source.Get<ILocalizationService>().GetLanguageByIsoCode("da-DK")!.Id);
        users.Save(editor);
        users.ReplaceUserGroupPermissions(editor.Id, ['F', 'U'], page.Id);
        var (_, folder) = source.Export<UserGroupHandler>();

        using var target = new TestSite(bare: true);
        // The bare target made its languages and pages in another order. Matching the target's ids
        // below therefore shows that the import mapped the start node, the page permissions and
        // the language onto the target's own items rather than copying the numbers.
        target.Import<UserGroupHandler>(folder);

        var imported = target.Get<IUserService>().GetUserGroupByAlias("editor")!;
        var targetPage = target.Cms.Pages.Single(x => x.Name == "Members area").Id;
        // Order makes the check independent of the order in which the sections are stored.
        Assert.Equal(["content", "media"], imported.AllowedSections.Order());
        Assert.Equal(targetPage, imported.StartContentId);
        Assert.Equal(["F", "U"], target.Get<IUserService>().GetPermissions(imported, true).Single(x => x.EntityId == targetPage).AssignedPermissions);
        Assert.Equal([target.Get<ILocalizationService>().GetLanguageByIsoCode("da-DK")!.Id], imported.AllowedLanguages);
    }

    [Fact]
    public void Users_unlicensed_export_ten_and_import_nothing()
    {
        using var source = new TestSite();
        // Ten new users plus those from site.json exceed the limit of ten.
        for (var i = 0; i < 10; i++)
            source.Get<IUserService>().Save(new User(source.GlobalSettings, $"User {i}", $"u{i}@example.com", $"u{i}", "pw"));

        var (actions, folder) = source.Export<UserHandler>();

        Assert.Equal(10, Directory.GetFiles(folder).Length);
        Assert.Equal((ChangeType.Information, "Unlicenced, limited to 10 Users"), (actions[^1].Change, actions[^1].Message));

        using var target = new TestSite(bare: true);
        target.Import<UserHandler>(folder);
        Assert.Empty(target.Cms.Users);
    }

    [Fact]
    public void Public_access_import_recreates_the_entry_on_the_same_pages()
    {
        using var source = new TestSite();
        var (_, folder) = source.Export<PublicAccessHandler>();
        using var target = new TestSite(bare: true);

        target.Import<PublicAccessHandler>(folder);

        // Page looks ids up in the target, so the entry must point at the target's own Members
        // area, Login and No access pages; rules are compared by member group name.
        int Page(string name) => target.Cms.Pages.Single(x => x.Name == name).Id;
        var entry = Assert.Single(target.Cms.ProtectEntries);
        Assert.Equal((Page("Members area"), Page("Login"), Page("No access")), (entry.ProtectedNodeId, entry.LoginNodeId, entry.NoAccessNodeId));
        Assert.Equal(["Gold", "Silver"], entry.Rules.Select(x => x.RuleValue).Order());
    }

    [Fact]
    public void Report_gives_a_changed_value_as_a_detail()
    {
        using var site = new TestSite();
        var (_, folder) = site.Export<UserGroupHandler>();
        var file = Path.Combine(folder, "editor.config");
        // Only the group's name in the exported file changes, from Editors to Chief editors, so a
        // report against the unchanged site should hold a single update.
        File.WriteAllText(file, File.ReadAllText(file).Replace("<Name>Editors</Name>", "<Name>Chief editors</Name>"));

        var report = site.Report<UserGroupHandler>(folder);

        // OldValue is what the site holds and NewValue is what the file holds.
        var change = Assert.Single(Assert.Single(report, x => x.Change == ChangeType.Update).Details);
        Assert.Equal(("Editors", "Chief editors"), (change.OldValue, change.NewValue));
    }

    [Fact]
    public void Dependencies_of_members_groups_protect_entries_and_pages()
    {
        using var site = new TestSite();
        var cat = site.Cms.Members.Single(x => x.Username == "cat");
        var members = site.Get<ISyncDependencyChecker<IMember>>();
        Assert.Equal(UmbracoObjectTypes.Member, members.ObjectType);
        // Without flags, the expected list is cat's own UDI followed by the UDI of every member
        // group, in the order the site lists them; IncludeProperties must add a member-type UDI
        // built from the content type's key.
        Assert.Equal([cat.GetUdi(), .. site.Cms.MemberGroups.Select(x => x.GetUdi())],
            members.GetDependencies(cat, DependencyFlags.None).Select(x => x.Udi));
        Assert.Contains(Udi.Create("member-type", cat.ContentType.Key),
            members.GetDependencies(cat, DependencyFlags.IncludeProperties).Select(x => x.Udi));

        var gold = site.Cms.MemberGroups[0];
        // A member group depends only on itself.
        Assert.Equal(gold.GetUdi(), Assert.Single(site.Get<ISyncDependencyChecker<IMemberGroup>>().GetDependencies(gold, DependencyFlags.None)).Udi);

        var page = site.Cms.Pages.Single(x => x.Name == "Members area");
        // A protect UDI is the protected page's key under the entity type protect, which is how
        // the entry and the page meet.
        var protect = new GuidUdi("protect", page.Key);
        var entryDependency = site.Get<ISyncDependencyChecker<PublicAccessEntry>>().GetDependencies(site.Cms.ProtectEntries[0], DependencyFlags.None);
        Assert.Equal(protect, Assert.Single(entryDependency).Udi);
        var pages = site.Get<ISyncDependencyChecker<IContent>>();
        // Without flags a page gives no dependency at all, not even itself; IncludeProtection adds
        // only the protect UDI of its entry.
        Assert.Empty(pages.GetDependencies(page, DependencyFlags.None));
        Assert.Equal(protect, Assert.Single(pages.GetDependencies(page, DependencyFlags.IncludeProtection)).Udi);
    }

    [Fact]
    public void Item_managers_turn_a_picked_id_into_the_item()
    {
        using var site = new TestSite();
        // Pick passes the id as text, the way a tree item carries it, to the single registered
        // manager of the given type.
        SyncLocalItem? Pick<TManager>(object id) where TManager : ISyncItemManager
            => site.Services.GetServices<ISyncItemManager>().OfType<TManager>().Single().GetEntity(new SyncTreeItem { Id = $"{id}" });

        var gold = site.Cms.MemberGroups[0];
        var group = Pick<SyncMemberGroupItemPicker>(gold.Id)!;
        Assert.Equal((gold.Name, (Udi)gold.GetUdi()), (group.Name, group.Udi));
        // -1 gives the bare member-group root UDI, and text that is not a number gives null.
        Assert.Equal(Udi.Create("member-group"), Pick<SyncMemberGroupItemPicker>(-1)!.Udi);
        Assert.Null(Pick<SyncMemberGroupItemPicker>("gold"));

        var editor = site.Cms.UserGroups[0];
        var userGroup = Pick<SyncUserGroupItemManager>(editor.Id)!;
        // User groups are named in UDIs by alias and users by email, which matches the string UDIs
        // checked in the first test.
        Assert.Equal((editor.Name, Udi.Create("user-group", editor.Alias)), (userGroup.Name, userGroup.Udi));

        var eve = site.Cms.Users[0];
        var user = Pick<SyncUserItemManager>(eve.Id)!;
        Assert.Equal((eve.Name, Udi.Create("user", eve.Email)), (user.Name, user.Udi));
    }

    [Fact]
    public void Saves_and_deletes_write_files_and_a_delete_marker_deletes_on_import()
    {
        using var site = new TestSite();
        var users = site.Get<IUserService>();

        users.Save(new User(site.GlobalSettings, "Nia", "nia@example.com", "nia", "pw"));
        Assert.True(File.Exists(Path.Combine(site.SyncFolder, "Users", "nia-example.com.config")));

        // Deleting a group leaves its file in place but replaces its content with an empty marker
        // element.
        users.DeleteUserGroup(users.GetUserGroupByAlias("writer")!);
        Assert.Equal(uSyncConstants.Xml.Empty, XElement.Load(Path.Combine(site.SyncFolder, "UserGroups", "writer.config")).Name);

        // This other full site still has a writer group, and importing the folder holding the
        // marker must delete it.
        using var other = new TestSite();
        other.Import<UserGroupHandler>(Path.Combine(site.SyncFolder, "UserGroups"));
        Assert.Null(other.Get<IUserService>().GetUserGroupByAlias("writer"));
    }
}
