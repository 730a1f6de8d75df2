/*
 * Converts back-office users to and from XML, using the email as the alias that identifies a user.
 * Serialization writes an Info block of account fields, the group aliases, and start nodes as
 * entity keys. Deserialization finds the user by email or builds a new one from Info, refuses the
 * super user, then copies fields, replaces groups and maps keys back to local ids. Lookups by key
 * or id always return null, which leaves email as the only way FindItem can locate an existing
 * user.
 */
using System.Xml.Linq;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Services;

using uSync.Core;
using uSync.Core.Models;
using uSync.Core.Serialization;

namespace uSync.PeopleEdition.Serializers;

[SyncSerializer("8BC13614-E347-49CF-85B4-3CB7DBE29A5D", "User Serializer", "User")]
public class UserSerializer : SyncSerializerBase<IUser>, ISyncSerializer<IUser>
{
    private readonly IUserService _userService;

    /// <summary>
    /// Used only to construct new User instances in FindOrCreate.
    /// </summary>
    private readonly GlobalSettings _globalSettings;

    public UserSerializer(IEntityService entityService, ILogger<UserSerializer> logger, IUserService userService, IOptions<GlobalSettings> globalSettings) 
        : base(entityService, logger)
    {
        _userService = userService;
        _globalSettings = globalSettings.Value;
    }

    protected override SyncAttempt<XElement> SerializeCore(IUser item, SyncSerializerOptions options)
    {
        // The root carries the key and the email as Alias, and IsValid later requires both.
        var node = new XElement(ItemType,
            new XAttribute("Key", item.Key),
            new XAttribute("Alias", item.Email));

        var nodeInfo = SerializeBase(item);
        var nodeGroups = SerializeGroups(item);
        // Start nodes are written as entity keys; DeserializeNodes maps those keys back to local
        // ids.
        var nodeStart = SerializeNodes("StartContentNodes", item.StartContentIds);
        var nodeMedia = SerializeNodes("StartMediaNodes", item.StartMediaIds);

        node.Add(nodeInfo);
        node.Add(nodeGroups);
        node.Add(nodeStart);
        node.Add(nodeMedia);

        return SyncAttempt<XElement>.Succeed(item.Email, node, typeof(IUser), ChangeType.Export);
    }

    /// <summary>
    /// RawPassword holds the stored password value; FindOrCreate requires it to create a user who
    /// does not exist yet.
    /// </summary>
    private static XElement SerializeBase(IUser item)
        => new("Info",
            new XElement(nameof(IMembershipUser.Comments), item.Comments),
            new XElement(nameof(IUser.Name), item.Name),
            new XElement(nameof(IUser.Username), item.Username),
            new XElement(nameof(IUser.Email), item.Email),
            new XElement("EmailConfirmed", item.EmailConfirmedDate),
            new XElement("FailedAttempts", item.FailedPasswordAttempts),
            new XElement("Approved", item.IsApproved),
            new XElement("LockedOut", item.IsLockedOut),
            new XElement(nameof(IUser.Language), item.Language),
            new XElement("RawPassword", item.RawPasswordValue));

    private XElement SerializeNodes(string name, int[] nodes)
    {
        var node = new XElement(name);
        // Ids are sorted, and ids with no entity are skipped, so output is stable between exports.
        // For example, ids [1100, 1050] produce the Node for 1050 first, then the one for 1100.
        foreach(var id in nodes.Order())
        {
            var item = entityService.Get(id);
            if (item is not null)
            {
                node.Add(new XElement("Node", item.Key));
            }
        }
        return node;
    }

    private static XElement SerializeGroups(IUser item)
    {
        var node = new XElement("Groups");
        // Sorted by alias for stable files. Only the alias is written, so DeserializeGroups
        // matches groups by alias.
        foreach (var group in item.Groups.OrderBy(x => x.Alias))
        {
            node.Add(new XElement("Group",
                new XElement(nameof(IUserGroup.Alias), group.Alias)));
        }
        return node;
    }

    protected override SyncAttempt<IUser> DeserializeCore(XElement node, SyncSerializerOptions options)
    {

        var item = FindOrCreate(node);
        if (item is null)
        {
            return SyncAttempt<IUser>.Fail(node.GetAlias(), ChangeType.ImportFail, "Unable to find or create user");
        }

        // The super user is never updated by import, even when a file's email matches it.
        if (item.Id == UmbConstants.Security.SuperUserId)
        {
            return SyncAttempt<IUser>.Fail("Admin", ChangeType.ImportFail, "Admin user is not synced");
        }

        // Nothing is saved here; SaveItem persists the user.
        DeserializeBase(item, node);
        DeserializeGroups(item, node);

        // A missing element leaves the start nodes untouched, while a present but empty one sets
        // them to an empty array.
        if (node.Element("StartContentNodes") is not null)
        {
            item.StartContentIds = DeserializeNodes(node.Element("StartContentNodes")!);
        }

        if (node.Element("StartMediaNodes") is not null)
        {
            item.StartMediaIds = DeserializeNodes(node.Element("StartMediaNodes")!);
        }

        return SyncAttempt<IUser>.Succeed(item.Email, item, ChangeType.Import);
    }

    /// <summary>
    /// Each field is assigned only when it differs. A missing element falls back to an empty
    /// string, zero or false, so an absent value resets that field rather than leaving it alone.
    /// </summary>
    private static void DeserializeBase(IUser item, XElement node)
    {
        var info = node.Element("Info");
        if (info is null) return;

        var comments = info.Element(nameof(IMembershipUser.Comments)).ValueOrDefault(string.Empty);
        if (item.Comments != comments)
            item.Comments = comments;

        var name = info.Element(nameof(IUser.Name)).ValueOrDefault(string.Empty);
        if (item.Name != name)
            item.Name = name;

        var userName = info.Element(nameof(IUser.Username)).ValueOrDefault(string.Empty);
        if (item.Username != userName)
            item.Username = userName;

        var email = info.Element(nameof(IUser.Email)).ValueOrDefault(string.Empty);
        if (item.Email != email)
            item.Email = email;

        var language = info.Element(nameof(IUser.Language)).ValueOrDefault(string.Empty);
        if (item.Language != language) 
            item.Language = language;

        var failedAttempts = info.Element("FailedAttempts").ValueOrDefault(0);
        if (item.FailedPasswordAttempts != failedAttempts)
            item.FailedPasswordAttempts = failedAttempts;

        var approved = info.Element("Approved").ValueOrDefault(false);
        if (item.IsApproved != approved) 
            item.IsApproved = approved;

        var locked = info.Element("LockedOut").ValueOrDefault(false);
        if (item.IsLockedOut != locked) 
            item.IsLockedOut = locked;

        var emailConfirmed = info.Element("EmailConfirmed").ValueOrDefault(DateTime.MinValue);
        // DateTime.MinValue stands for "no date", so a missing or default date never overwrites an
        // existing confirmation date.
        if (emailConfirmed > DateTime.MinValue) 
        {
            if (item.EmailConfirmedDate != emailConfirmed)
                item.EmailConfirmedDate = emailConfirmed;
        }
    }

    /// <summary>
    /// A missing Groups element keeps the current groups. Otherwise the groups are cleared and
    /// rebuilt, so the user ends with exactly those file aliases that exist locally, and unknown
    /// aliases are dropped.
    /// </summary>
    private void DeserializeGroups(IUser item, XElement node)
    {
        var groups = node.Element("Groups");
        if (groups is null) return;

        item.ClearGroups();
        foreach(var element in groups.Elements("Group"))
        {
            var alias = element.Element(nameof(IUserGroup.Alias)).ValueOrDefault(string.Empty);
            var group = _userService.GetUserGroupByAlias(alias);

            if (group is not null)
                item.AddGroup(ToReadOnlyGroup(group));
        }
    }

    private int[] DeserializeNodes(XElement node)
    {
        var nodes = new List<int>();
        foreach(var element in node.Elements("Node"))
        {
            // Empty or unparsable keys are skipped, as are keys with no local entity, so the array
            // can be shorter than the element list.
            var key = element.ValueOrDefault(Guid.Empty);
            if (key == Guid.Empty) continue;

            var item = entityService.Get(key);
            if (item is not null)
            {
                nodes.Add(item.Id);
            }
        }
        return [.. nodes];
    }

    /// <summary>
    /// AddGroup takes an IReadOnlyUserGroup. A group that already is one is reused; otherwise a
    /// read-only copy is built from its fields.
    /// </summary>
    private static IReadOnlyUserGroup ToReadOnlyGroup(IUserGroup group)
    {
        if (group is IReadOnlyUserGroup readOnlyGroup) return readOnlyGroup;

        return new ReadOnlyUserGroup(group.Id, group.Key, group.Name, group.Icon,
            group.StartContentId, group.StartMediaId, group.Alias,
            group.AllowedLanguages, group.AllowedSections, group.Permissions,
            group.HasAccessToAllLanguages);
    }

    /// <summary>
    /// An existing user is returned first. Otherwise a new User is built only when email, name,
    /// username and password are all non-blank; null makes DeserializeCore fail with "Unable to
    /// find or create user".
    /// </summary>
    private IUser? FindOrCreate(XElement node)
    {
        // find the current user
        var item = FindItem(node);
        if (item is not null) return item;

        // we should have enough in the node to create them

        var info = node.Element("Info");
        if (info is not null)
        {
            var email = info.Element(nameof(IUser.Email)).ValueOrDefault(string.Empty);
            var username = info.Element(nameof(IUser.Username)).ValueOrDefault(string.Empty);
            var name = info.Element(nameof(IUser.Name)).ValueOrDefault(string.Empty);
            var password = info.Element("RawPassword").ValueOrDefault(string.Empty);

            if (!string.IsNullOrWhiteSpace(email)
                && !string.IsNullOrWhiteSpace(name)
                && !string.IsNullOrWhiteSpace(username)
                && !string.IsNullOrWhiteSpace(password))
            {
                // The new user is not saved here, and it carries the raw password value taken from
                // the file.
                return new User(_globalSettings, name, email, username, password);
            }
        }
        return null;
    }

    /// <summary>
    /// Requires a non-empty Key, an Alias and an Info block; the Alias holds the email that
    /// FindItem(string) looks up.
    /// </summary>
    public override bool IsValid(XElement node)
        => node != null
            && node.GetKey() != Guid.Empty
            && node.GetAlias() != null
            && node.Element("Info") != null;

    /// <summary>
    /// Key lookup always returns null, so users are never matched by Guid.
    /// </summary>
    public override IUser? FindItem(Guid key) => null;

    public override IUser? FindItem(string alias) => _userService.GetByEmail(alias);

    public override string ItemAlias(IUser item) => item.Email;

    public override void SaveItem(IUser item) => _userService.Save(item);

    public override void DeleteItem(IUser item) => _userService.Delete(item);

    /// <summary>
    /// Id lookup always returns null as well.
    /// </summary>
    public override IUser? FindItem(int id) => null;
}
