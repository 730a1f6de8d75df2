/*
 * Checks single rules of the add-on's serializers on hand-made or edited sync files, either
 * calling a serializer directly on a TestSite or going through a handler between two sites.
 * NewFile builds a file for an item no site has, with a fresh key and alias. This lets a test drop
 * each required Info field in turn and see the deserialize fail before the complete file succeeds.
 */
using System.Xml.Linq;

using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Services;

using uSync.Core.Serialization;
using uSync.PeopleEdition.Handlers;

namespace uSync.PeopleEdition.Tests;

/// <summary>The serializers' rules that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>A sync file for a new item, its Info block holding the fields but one.</summary>
    private static XElement NewFile(string type, string alias, Dictionary<string, object> info, string? leaveOut = null)
        => new(type, new XAttribute("Key", Guid.NewGuid()), new XAttribute("Alias", alias),
            new XElement("Info", info.Where(x => x.Key != leaveOut).Select(x => new XElement(x.Key, x.Value))));

    [Fact]
    public void Member_is_created_only_with_email_username_and_member_type()
    {
        using var site = new TestSite(bare: true);
        var serializer = site.Get<SyncSerializerBase<IMember>>();
        // NodeName holds an XAttribute, so NewFile writes a NodeName element with a Default
        // attribute of New, the shape the content serializer base reads a name from.
        var info = new Dictionary<string, object>
        {
            ["NodeName"] = new XAttribute("Default", "New"), ["Email"] = "new@example.com",
            ["Username"] = "new", ["MemberType"] = "member"
        };

        // Leaving out each required field in turn must fail, and the empty member list afterwards
        // shows that a failed file creates nothing.
        foreach (var field in new[] { "Email", "Username", "MemberType" })
            Assert.False(serializer.Deserialize(NewFile("member", "new@example.com", info, field), new()).Success, field);
        Assert.Empty(site.Cms.Members);

        Assert.True(serializer.Deserialize(NewFile("member", "new@example.com", info), new()).Success);
        var member = Assert.Single(site.Cms.Members);
        // The name comes from NodeName, and ContentTypeAlias comes from the MemberType field.
        Assert.Equal(("New", "new", "member"), (member.Name, member.Username, member.ContentTypeAlias));
    }

    [Fact]
    public void Member_groups_on_the_second_pass_follow_the_file_ignoring_case()
    {
        using var site = new TestSite();
        var serializer = site.Get<SyncSerializerBase<IMember>>();
        var ann = site.Cms.Members.Single(x => x.Username == "ann");
        // RolesAfter runs only the second pass on ann, with a file listing the given groups, or
        // with no Groups element when given null, and returns her roles sorted.
        List<string> RolesAfter(params string[]? groups)
        {
            serializer.DeserializeSecondPass(ann,
                new XElement("member", groups is null ? null : new XElement("Groups", groups.Select(x => new XElement("Group", x)))), new());
            return [.. site.Get<IMemberService>().GetAllRoles(ann.Id).Order()];
        }

        // gold matches the Gold group despite its case and the stored name is kept. A missing
        // Groups element leaves the roles as they were, and a list of only Silver removes Gold.
        Assert.Equal(["Gold", "Silver"], RolesAfter("gold", "Silver"));
        Assert.Equal(["Gold", "Silver"], RolesAfter(null));
        Assert.Equal(["Silver"], RolesAfter("Silver"));
    }

    [Fact]
    public void User_admin_is_refused_and_a_new_user_needs_email_name_username_and_password()
    {
        using var site = new TestSite(bare: true);
        var serializer = site.Get<SyncSerializerBase<IUser>>();
        // The admin user is given the id -1, and a file whose alias is its email must be refused
        // with a fixed message.
        site.Get<IUserService>().Save(new User(site.GlobalSettings, "Admin", "admin@example.com", "admin", "pw") { Id = -1 });
        Dictionary<string, object> Info(string email) => new()
        {
            ["Name"] = "Someone", ["Username"] = "someone", ["Email"] = email, ["RawPassword"] = "pw"
        };

        var admin = serializer.Deserialize(NewFile("User", "admin@example.com", Info("admin@example.com")), new());
        Assert.Equal((false, "Admin user is not synced"), (admin.Success, admin.Message));

        // Leaving out each of the four fields must fail; the final list shows that only the
        // complete file created a user.
        foreach (var field in new[] { "Name", "Username", "Email", "RawPassword" })
            Assert.False(serializer.Deserialize(NewFile("User", "new@example.com", Info("new@example.com"), field), new()).Success, field);
        Assert.True(serializer.Deserialize(NewFile("User", "new@example.com", Info("new@example.com")), new()).Success);
        Assert.Equal(["admin@example.com", "new@example.com"], site.Cms.Users.Select(x => x.Email));
    }

    [Fact]
    public void User_group_start_nodes_keep_none_and_root_apart_both_ways()
    {
        using var source = new TestSite();
        var writer = source.Get<IUserService>().GetUserGroupByAlias("writer")!;
        (writer.StartContentId, writer.StartMediaId) = (-1, null);
        var (_, folder) = source.Export<UserGroupHandler>();

        using var target = new TestSite();
        var existing = target.Get<IUserService>().GetUserGroupByAlias("writer")!;
        (existing.StartContentId, existing.StartMediaId) = (null, -1);
        target.Import<UserGroupHandler>(folder);

        // existing is not fetched again after the import, so the assertion expects that same group
        // object to now hold -1 and null as the file has them.
        Assert.Equal((-1, (int?)null), (existing.StartContentId, existing.StartMediaId));
    }

    [Fact]
    public void Public_access_rules_are_made_equal_to_the_file_and_a_missing_page_fails()
    {
        using var source = new TestSite();
        var (_, folder) = source.Export<PublicAccessHandler>();
        using var target = new TestSite();
        var entry = target.Cms.ProtectEntries.Single();
        // With Silver removed and Bronze added in the target, the import must both add and remove
        // rules to match the file.
        entry.RemoveRule(entry.Rules.Single(x => x.RuleValue == "Silver"));
        entry.AddRule("Bronze", "MemberRole");

        target.Import<PublicAccessHandler>(folder);
        Assert.Equal(["Gold", "Silver"], entry.Rules.Select(x => x.RuleValue).Order());

        var file = Directory.GetFiles(folder).Single();
        var node = XElement.Load(file);
        // login belongs to node, so later changes to it stay in node and are written whenever node
        // is saved.
        var login = node.Element("Info")!.Element("LoginNode")!;
        var loginKey = login.Attribute("Key")!.Value;
        // A random login key names no page in the target, so the import fails and leaves the login
        // page unchanged. After the entry is deleted, the same file fails again and creates no
        // entry.
        login.SetAttributeValue("Key", Guid.NewGuid());
        node.Save(file);
        Assert.False(Assert.Single(target.Import<PublicAccessHandler>(folder)).Success);
        Assert.Equal(target.Cms.Pages.Single(x => x.Name == "Login").Id, entry.LoginNodeId);
        target.Get<IPublicAccessService>().Delete(entry);
        Assert.False(Assert.Single(target.Import<PublicAccessHandler>(folder)).Success);
        Assert.Empty(target.Cms.ProtectEntries);

        // With the login key restored, the file gets a fresh key and the alias Nowhere, which
        // names no page of the target, and the import must still fail.
        login.SetAttributeValue("Key", loginKey);
        node.SetAttributeValue("Key", Guid.NewGuid());
        node.SetAttributeValue("Alias", "Nowhere");
        node.Save(file);
        Assert.False(Assert.Single(target.Import<PublicAccessHandler>(folder)).Success);
    }
}
