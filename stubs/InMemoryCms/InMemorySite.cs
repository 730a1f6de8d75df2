// Stand-in for Umbraco's database-backed services (their v13 infrastructure package is not served):
// plain in-memory lists, with NSubstitute answering only the service members that are called. Saving
// and deleting users, user groups and protect entries publish Umbraco's notifications, as the CMS does.
using Microsoft.Extensions.DependencyInjection;

using NSubstitute;

using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;

namespace InMemoryCms;

public class InMemorySite
{
    public List<IContent> Pages { get; } = [];
    public List<IContentType> PageTypes { get; } = [];
    public List<IMemberType> MemberTypes { get; } = [];
    public List<IMember> Members { get; } = [];
    public List<IMemberGroup> MemberGroups { get; } = [];
    public List<IUser> Users { get; } = [];
    public List<IUserGroup> UserGroups { get; } = [];
    public List<ILanguage> Languages { get; } = [];
    public List<PublicAccessEntry> ProtectEntries { get; } = [];
    public List<(int MemberId, string Role)> MemberRoles { get; } = [];
    public List<EntityPermission> Permissions { get; } = [];

    private readonly IEventAggregator events;
    private readonly IShortStringHelper shortStringHelper;
    private int nextId = 1000;

    public IContentService ContentService { get; } = Substitute.For<IContentService>();
    public IMemberService MemberService { get; } = Substitute.For<IMemberService>();
    public IMemberGroupService MemberGroupService { get; } = Substitute.For<IMemberGroupService>();
    public IUserService UserService { get; } = Substitute.For<IUserService>();
    public IPublicAccessService PublicAccessService { get; } = Substitute.For<IPublicAccessService>();
    public IEntityService EntityService { get; } = Substitute.For<IEntityService>();
    public ILocalizationService LocalizationService { get; } = Substitute.For<ILocalizationService>();
    public IRelationService RelationService { get; } = Substitute.For<IRelationService>();

    public InMemorySite(IEventAggregator events, IShortStringHelper shortStringHelper)
    {
        this.events = events;
        this.shortStringHelper = shortStringHelper;
        AnswerContent();
        AnswerMembers();
        AnswerUsers();
        AnswerPublicAccess();
        AnswerEntities();
        AnswerLanguages();
    }

    private void AnswerContent()
    {
        var service = ContentService;
        service.GetById(Arg.Any<int>()).Returns(c => Pages.Find(x => x.Id == c.Arg<int>()));
        service.GetById(Arg.Any<Guid>()).Returns(c => Pages.Find(x => x.Key == c.Arg<Guid>()));
        // The content type is found or made from the alias on first use, so any alias works here,
        // whereas Umbraco's ContentService throws when no content type has that alias.
        service.Create(Arg.Any<string>(), Arg.Any<int>(), Arg.Any<string>(), Arg.Any<int>())
            .Returns(c => new Content(c.ArgAt<string>(0), c.ArgAt<int>(1), TypeFor(PageTypes, c.ArgAt<string>(2), () => new ContentType(shortStringHelper, -1))));
        // Saving stores the page and sets its Path and Level from the parent, but publishes no
        // notifications, unlike Umbraco, which publishes content saving and saved notifications.
        service.When(x => x.Save(Arg.Any<IContent>(), Arg.Any<int?>(), Arg.Any<ContentScheduleCollection?>()))
            .Do(c =>
            {
                var page = Store(Pages, c.Arg<IContent>());
                var parent = Pages.Find(x => x.Id == page.ParentId);
                page.Path = $"{parent?.Path ?? "-1"},{page.Id}";
                page.Level = (parent?.Level ?? 0) + 1;
            });
    }

    private void AnswerMembers()
    {
        var members = MemberService;
        members.GetById(Arg.Any<int>()).Returns(c => Members.Find(x => x.Id == c.Arg<int>()));
        members.GetByKey(Arg.Any<Guid>()).Returns(c => Members.Find(x => x.Key == c.Arg<Guid>()));
        members.GetByEmail(Arg.Any<string>()).Returns(c => Members.Find(x => x.Email == c.Arg<string>()));
        // As with pages, an unknown member type alias makes a new member type here, where
        // Umbraco's MemberService throws an ArgumentException.
        members.CreateMember(Arg.Any<string>(), Arg.Any<string>(), Arg.Any<string>(), Arg.Any<string>())
            .Returns(c => new Member(c.ArgAt<string>(2), c.ArgAt<string>(1), c.ArgAt<string>(0),
                TypeFor(MemberTypes, c.ArgAt<string>(3), () => new MemberType(shortStringHelper, -1)), true));
        // Saving a member publishes no notification here, whereas Umbraco publishes member saving
        // and saved notifications.
        members.When(x => x.Save(Arg.Any<IMember>())).Do(c => Store(Members, c.Arg<IMember>()));
        members.When(x => x.Delete(Arg.Any<IMember>())).Do(c => Members.Remove(c.Arg<IMember>()));
        members.GetAllRoles(Arg.Any<int>())
            .Returns(c => MemberRoles.Where(x => x.MemberId == c.Arg<int>()).Select(x => x.Role).ToList());
        members.When(x => x.AssignRoles(Arg.Any<int[]>(), Arg.Any<string[]>())).Do(c =>
        {
            foreach (var id in c.Arg<int[]>())
                foreach (var role in c.Arg<string[]>().Where(role => !MemberRoles.Contains((id, role))))
                    MemberRoles.Add((id, role));
        });
        members.When(x => x.DissociateRoles(Arg.Any<int[]>(), Arg.Any<string[]>()))
            .Do(c => MemberRoles.RemoveAll(x => c.Arg<int[]>().Contains(x.MemberId) && c.Arg<string[]>().Contains(x.Role)));

        var groups = MemberGroupService;
        groups.GetAll().Returns(_ => MemberGroups.ToList());
        groups.GetById(Arg.Any<int>()).Returns(c => MemberGroups.Find(x => x.Id == c.Arg<int>()));
        groups.GetById(Arg.Any<Guid>()).Returns(c => MemberGroups.Find(x => x.Key == c.Arg<Guid>()));
        groups.GetByName(Arg.Any<string>()).Returns(c => MemberGroups.Find(x => x.Name == c.Arg<string>()));
        groups.When(x => x.Save(Arg.Any<IMemberGroup>())).Do(c => Store(MemberGroups, c.Arg<IMemberGroup>()));
        groups.When(x => x.Delete(Arg.Any<IMemberGroup>())).Do(c => MemberGroups.Remove(c.Arg<IMemberGroup>()));
    }

    private void AnswerUsers()
    {
        var users = UserService;
        users.GetUserById(Arg.Any<int>()).Returns(c => Users.Find(x => x.Id == c.Arg<int>()));
        users.GetByEmail(Arg.Any<string>()).Returns(c => Users.Find(x => x.Email == c.Arg<string>()));
        users.GetAll(Arg.Any<long>(), Arg.Any<int>(), out Arg.Any<long>()).Returns(c =>
        {
            c[2] = (long)Users.Count;
            return Users.Skip((int)(c.ArgAt<long>(0) * c.ArgAt<int>(1))).Take(c.ArgAt<int>(1)).ToList();
        });
        // Only the saved notification is published. Umbraco first publishes a cancelable saving
        // notification.
        users.When(x => x.Save(Arg.Any<IUser>())).Do(c =>
            events.Publish(new UserSavedNotification(Store(Users, c.Arg<IUser>()), new EventMessages())));
        users.When(x => x.Delete(Arg.Any<IUser>())).Do(c =>
        {
            Users.Remove(c.Arg<IUser>());
            events.Publish(new UserDeletedNotification(c.Arg<IUser>(), new EventMessages()));
        });

        users.GetAllUserGroups(Arg.Any<int[]>())
            .Returns(c => UserGroups.Where(x => c.Arg<int[]>().Length == 0 || c.Arg<int[]>().Contains(x.Id)).ToList());
        users.GetUserGroupById(Arg.Any<int>()).Returns(c => UserGroups.Find(x => x.Id == c.Arg<int>()));
        users.GetUserGroupByAlias(Arg.Any<string>()).Returns(c => UserGroups.Find(x => x.Alias == c.Arg<string>()));
        // Saving a user group publishes no notification here, although Umbraco's user service
        // publishes user group saving and saved notifications.
        users.When(x => x.Save(Arg.Any<IUserGroup>(), Arg.Any<int[]?>())).Do(c =>
        {
            // as read back from the database, a group always has a (maybe empty) permission list
            Store(UserGroups, c.Arg<IUserGroup>()).Permissions ??= [];
        });
        users.When(x => x.DeleteUserGroup(Arg.Any<IUserGroup>())).Do(c =>
        {
            UserGroups.Remove(c.Arg<IUserGroup>());
            events.Publish(new UserGroupDeletedNotification(c.Arg<IUserGroup>(), new EventMessages()));
        });
        users.GetPermissions(Arg.Any<IUserGroup[]>(), Arg.Any<bool>(), Arg.Any<int[]>()).Returns(c =>
            new EntityPermissionCollection(Permissions.Where(x =>
                c.Arg<IUserGroup[]>().Any(group => group.Id == x.UserGroupId)
                && (c.Arg<int[]>().Length == 0 || c.Arg<int[]>().Contains(x.EntityId)))));
        users.When(x => x.ReplaceUserGroupPermissions(Arg.Any<int>(), Arg.Any<IEnumerable<char>?>(), Arg.Any<int[]>())).Do(c =>
        {
            var (groupId, permissions, entityIds) = (c.ArgAt<int>(0), c.ArgAt<IEnumerable<char>?>(1), c.ArgAt<int[]>(2));
            Permissions.RemoveAll(x => x.UserGroupId == groupId && entityIds.Contains(x.EntityId));
            if (permissions?.Any() != true) return;
            Permissions.AddRange(entityIds.Select(id => new EntityPermission(groupId, id, permissions.Select(x => x.ToString()).ToArray())));
        });
    }

    private void AnswerPublicAccess()
    {
        var service = PublicAccessService;
        service.GetAll().Returns(_ => ProtectEntries.ToList());
        service.GetEntryForContent(Arg.Any<IContent>()).Returns(c => ProtectEntries.Find(x => x.ProtectedNodeId == c.Arg<IContent>().Id));
        // Save and Delete return default, an attempt whose Success is false, while Umbraco's
        // public access service returns a successful attempt.
        service.Save(Arg.Any<PublicAccessEntry>()).Returns(c =>
        {
            events.Publish(new PublicAccessEntrySavedNotification(Store(ProtectEntries, c.Arg<PublicAccessEntry>()), new EventMessages()));
            return default;
        });
        service.Delete(Arg.Any<PublicAccessEntry>()).Returns(c =>
        {
            ProtectEntries.Remove(c.Arg<PublicAccessEntry>());
            events.Publish(new PublicAccessEntryDeletedNotification(c.Arg<PublicAccessEntry>(), new EventMessages()));
            return default;
        });
    }

    private void AnswerEntities()
    {
        var service = EntityService;
        service.Get(Arg.Any<int>()).Returns(c => Entities().FirstOrDefault(x => x.Id == c.Arg<int>()));
        service.Get(Arg.Any<Guid>()).Returns(c => Entities().FirstOrDefault(x => x.Key == c.Arg<Guid>()));
        service.GetAll(Arg.Any<UmbracoObjectTypes>()).Returns(c => Entities(c.Arg<UmbracoObjectTypes>()).ToList());
        service.GetAll(Arg.Any<UmbracoObjectTypes>(), Arg.Any<int[]>())
            .Returns(c => Entities(c.Arg<UmbracoObjectTypes>()).Where(x => c.Arg<int[]>().Length == 0 || c.Arg<int[]>().Contains(x.Id)).ToList());
        service.GetChildren(Arg.Any<int>(), Arg.Any<UmbracoObjectTypes>())
            .Returns(c => Entities(c.Arg<UmbracoObjectTypes>()).Where(x => x.ParentId == c.Arg<int>()).ToList());
    }

    private void AnswerLanguages()
    {
        var service = LocalizationService;
        service.GetLanguageById(Arg.Any<int>()).Returns(c => Languages.Find(x => x.Id == c.Arg<int>()));
        service.GetLanguageByIsoCode(Arg.Any<string>()).Returns(c => Languages.Find(x => x.IsoCode == c.Arg<string>()));
        service.When(x => x.Save(Arg.Any<ILanguage>(), Arg.Any<int>())).Do(c => Store(Languages, c.Arg<ILanguage>()));
    }

    private IEnumerable<IEntitySlim> Entities(UmbracoObjectTypes? type = null)
        => Pages.Select(x => Slim(x, UmbracoObjectTypes.Document))
            .Concat(Members.Select(x => Slim(x, UmbracoObjectTypes.Member)))
            .Where(x => type is null || x.NodeObjectType == ObjectTypes.GetGuid(type.Value));

    private static EntitySlim Slim(IContentBase item, UmbracoObjectTypes type) => new()
    {
        Id = item.Id, Key = item.Key, Name = item.Name, ParentId = item.ParentId, Path = item.Path,
        Level = item.Level, NodeObjectType = ObjectTypes.GetGuid(type)
    };

    /// <summary>The content or member type of that alias, made when first asked for.</summary>
    private TType TypeFor<TType>(List<TType> types, string alias, Func<TType> create) where TType : IContentTypeBase
    {
        var type = types.Find(x => x.Alias == alias);
        if (type is not null) return type;
        type = create();
        type.Alias = alias;
        type.Name = alias;
        return Store(types, type);
    }

    /// <summary>Keeps the item, giving a new one an id (and a key) as the database would.</summary>
    private TItem Store<TItem>(List<TItem> list, TItem item) where TItem : IEntity
    {
        if (!item.HasIdentity) item.Id = nextId++;
        if (item.Key == Guid.Empty) item.Key = Guid.NewGuid();
        if (!list.Contains(item)) list.Add(item);
        return item;
    }
}

public static class InMemoryCmsServiceCollectionExtensions
{
    /// <summary>Registers the in-memory site in place of Umbraco's database-backed services.</summary>
    public static IServiceCollection AddInMemoryCms(this IServiceCollection services)
    {
        services.AddSingleton<InMemorySite>();
        services.AddSingleton(sp => sp.GetRequiredService<InMemorySite>().ContentService);
        services.AddSingleton(sp => sp.GetRequiredService<InMemorySite>().MemberService);
        services.AddSingleton(sp => sp.GetRequiredService<InMemorySite>().MemberGroupService);
        services.AddSingleton(sp => sp.GetRequiredService<InMemorySite>().UserService);
        services.AddSingleton(sp => sp.GetRequiredService<InMemorySite>().PublicAccessService);
        services.AddSingleton(sp => sp.GetRequiredService<InMemorySite>().EntityService);
        services.AddSingleton(sp => sp.GetRequiredService<InMemorySite>().LocalizationService);
        services.AddSingleton(sp => sp.GetRequiredService<InMemorySite>().RelationService);
        services.AddSingleton(sp =>
        {
            var site = sp.GetRequiredService<InMemorySite>();
            return ServiceContext.CreatePartial(contentService: site.ContentService, entityService: site.EntityService,
                localizationService: site.LocalizationService, relationService: site.RelationService,
                memberGroupService: site.MemberGroupService, memberService: site.MemberService,
                userService: site.UserService, publicAccessService: site.PublicAccessService);
        });
        return services;
    }
}
