/*
 * Reads a JSON site file and recreates its contents through the CMS services in a fixed order:
 * languages, the page tree, member groups, members, user groups, users, then protect entries. The
 * order matters because later steps look up what earlier ones made. Users find their groups by
 * alias through the user service. Protect entries name pages that must already be in the name
 * table built while walking the tree.
 */
using System.Text.Json;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;

namespace Example;

/// <summary>Fills the in-memory CMS from a site file (JSON), through the CMS services.</summary>
/// <remarks>Every list may be left out.</remarks>
public record SiteFile(
    List<string>? Languages, List<SiteFile.Page>? Pages, List<string>? MemberGroups, List<SiteFile.Member>? Members,
    List<SiteFile.UserGroup>? UserGroups, List<SiteFile.User>? Users, List<SiteFile.ProtectEntry>? Protect)
{
    public record Page(string Name, Guid? Key, List<Page>? Children);
    public record Member(string Name, string Email, string Username, string MemberType, List<string> Groups);
    public record UserGroup(string Alias, string Name, List<string> Sections);
    public record User(string Name, string Email, string Username, string Password, List<string> Groups);
    public record ProtectEntry(string Page, string LoginPage, string NoAccessPage, List<Rule> Rules);
    public record Rule(string Type, string Value);

    public static void Load(IServiceProvider services, string path)
    {
        // Web defaults read property names case-insensitively, so a camelCase key such as
        // "memberGroups" fills MemberGroups. The ! assumes the file is not the JSON literal null.
        var site = JsonSerializer.Deserialize<SiteFile>(System.IO.File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        var localizationService = services.GetRequiredService<ILocalizationService>();
        foreach (var isoCode in site.Languages ?? [])
            localizationService.Save(new Language(isoCode, isoCode));

        var contentService = services.GetRequiredService<IContentService>();
        var pages = new Dictionary<string, IContent>();
        // Walks the tree depth first, saving each page before its children, because a child is
        // created under its parent's Id.
        void AddPages(IEnumerable<Page>? children, int parentId)
        {
            foreach (var page in children ?? [])
            {
                // Every page gets the content type alias "page".
                var content = contentService.Create(page.Name, parentId, "page");
                // A key from the file replaces the generated one before the first save, so the
                // page keeps that Guid.
                if (page.Key is Guid key) content.Key = key;
                contentService.Save(content);
                // The table is keyed by name, so of two pages with the same name only the later
                // one can be reached by a protect entry.
                pages[page.Name] = content;
                AddPages(page.Children, content.Id);
            }
        }
        // -1 is Umbraco's root id, so the top-level pages are created at the root.
        AddPages(site.Pages, -1);

        var memberGroupService = services.GetRequiredService<IMemberGroupService>();
        foreach (var name in site.MemberGroups ?? [])
            memberGroupService.Save(new MemberGroup { Name = name });

        var memberService = services.GetRequiredService<IMemberService>();
        foreach (var member in site.Members ?? [])
        {
            var item = memberService.CreateMember(member.Username, member.Email, member.Name, member.MemberType);
            memberService.Save(item);
            // The member is saved first so that it has an Id to assign the roles to.
            memberService.AssignRoles([item.Id], [.. member.Groups]);
        }

        var userService = services.GetRequiredService<IUserService>();
        var shortStringHelper = services.GetRequiredService<IShortStringHelper>();
        foreach (var group in site.UserGroups ?? [])
        {
            var item = new Umbraco.Cms.Core.Models.Membership.UserGroup(shortStringHelper) { Alias = group.Alias, Name = group.Name };
            group.Sections.ForEach(item.AddAllowedSection);
            userService.Save(item);
        }

        var globalSettings = services.GetRequiredService<IOptions<GlobalSettings>>().Value;
        foreach (var user in site.Users ?? [])
        {
            var item = new Umbraco.Cms.Core.Models.Membership.User(globalSettings, user.Name, user.Email, user.Username, user.Password);
            foreach (var alias in user.Groups)
                item.AddGroup(userService.GetUserGroupByAlias(alias)!.ToReadOnlyGroup());
            userService.Save(item);
        }

        var publicAccessService = services.GetRequiredService<IPublicAccessService>();
        foreach (var protect in site.Protect ?? [])
        {
            // A page name missing from the table throws KeyNotFoundException. Each rule is copied
            // with its type and value as given.
            publicAccessService.Save(new PublicAccessEntry(pages[protect.Page], pages[protect.LoginPage], pages[protect.NoAccessPage],
                protect.Rules.Select(x => new PublicAccessRule { RuleType = x.Type, RuleValue = x.Value })));
        }
    }
}
