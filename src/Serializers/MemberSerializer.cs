/*
 * Converts Umbraco members to and from XML, keyed by their key and identified by email, and
 * imports them in two passes. The first pass finds the member or creates one from the Info block,
 * then applies the base fields plus password, email and username. The second pass applies property
 * values, saves the member, and brings its group membership into line with the file's Groups list.
 * Export writes Info, Properties and a sorted Groups list under an element named after the member
 * type alias.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;

using uSync.Core;
using uSync.Core.Mapping;
using uSync.Core.Models;
using uSync.Core.Serialization;
using uSync.Core.Serialization.Serializers;

namespace uSync.PeopleEdition.Serializers;

[SyncSerializer("F81DE3FF-9BC1-433D-9544-E6CFA3649C9F", "Member Serializer", "Member")]
public class MemberSerializer : ContentSerializerBase<IMember>
{
    private readonly IMemberService memberService;

    public MemberSerializer(
        IEntityService entityService,
        ILocalizationService localizationService,
        IRelationService relationService,
        IShortStringHelper shortStringHelper,
        ILogger<MemberSerializer> logger,
        SyncValueMapperCollection syncMappers,
        IMemberService memberService)
    : base(entityService, localizationService, relationService, shortStringHelper, logger, UmbracoObjectTypes.Member, syncMappers)
    {
        this.memberService = memberService;
    }

    /// <summary>
    /// The Alias attribute holds the email, which matches FindAtRoot looking members up by email.
    /// </summary>
    protected override XElement InitializeNode(IMember item, string typeName, SyncSerializerOptions options) =>
        new(typeName,
            new XAttribute("Key", item.Key),
            new XAttribute("Alias", item.Email),
            new XAttribute("Level", item.Level));

    protected override SyncAttempt<IMember> DeserializeCore(XElement node, SyncSerializerOptions options)
    {
        var member = FindOrCreate(node);
        if (member.Success)
        {
            // base stuff - key/owner/template
            DeserializeBase(member.Result, node, options);

            // Email username and stuff. 
            DeserializeMemberElements(member.Result, node);

            return SyncAttempt<IMember>.Succeed(member.Result.Email, member.Result, ChangeType.Import);
        }

        // Reached when no member was found and the Info block could not create one, so the import
        // for this node stops here.
        return SyncAttempt<IMember>.Fail(node.GetAlias(), default, ChangeType.Fail, "Failed to deserialize core");
    }

    /// <summary>
    /// Without an Info element nothing changes. A missing child element reads as an empty string,
    /// so a file with no RawPassword element sets the password value to empty. Each value is
    /// assigned only when it differs from the current one.
    /// </summary>
    private void DeserializeMemberElements(IMember item, XElement node)
    {
        var infoNode = node.Element("Info");
        if (infoNode == null) return;

        var rawPassword = infoNode.Element("RawPassword").ValueOrDefault(string.Empty);
        if (item.RawPasswordValue != rawPassword)
            item.RawPasswordValue = rawPassword;

        var email = infoNode.Element("Email").ValueOrDefault(string.Empty);
        if (item.Email != email)
            item.Email = email;

        var username = infoNode.Element("Username").ValueOrDefault(string.Empty);
        if (item.Username != username)
            item.Username = username;
    }

    public override SyncAttempt<IMember> DeserializeSecondPass(IMember item, XElement node, SyncSerializerOptions options)
    {
        // Saving before the membership step means the role calls, which are keyed by item.Id, act
        // on a stored member, including one just created in FindOrCreate.
        DeserializeProperties(item, node, options);
        memberService.Save(item);

        // memebership
        DeserializeMembership(item, node, options);

        return SyncAttempt<IMember>.Succeed(item.Email, item, ChangeType.Import, "", true);
    }

    /// <summary>
    /// Makes the member's groups match the file, comparing names case-insensitively. For example,
    /// existing groups Editors and VIP with file groups vip and Staff assigns Staff, removes
    /// Editors and leaves VIP alone. An empty Groups element removes every group, while a missing
    /// one leaves membership untouched.
    /// </summary>
    public void DeserializeMembership(IMember item, XElement node, SyncSerializerOptions options)
    {
        var groupsNode = node.Element("Groups");

        // skip if there are no groups node.
        if (groupsNode == null) return;

        var existingMemberGroups = memberService.GetAllRoles(item.Id);
        if (existingMemberGroups == null) existingMemberGroups = Enumerable.Empty<string>();

        List<string?> currentGroups = [];
        foreach (var group in groupsNode.Elements("Group"))
            currentGroups.Add(group.ValueOrDefault(string.Empty));

        List<string> assignGroups = [];
        // Blank group entries are never assigned, though they still sit in currentGroups for the
        // removal check.
        foreach (var group in currentGroups.Where(x => !string.IsNullOrEmpty(x)))
        {
            if (!existingMemberGroups.InvariantContains(group))
            {
                assignGroups.Add(group!);
            }
        }

        memberService.AssignRoles(new[] { item.Id }, assignGroups.ToArray());

        // work out the groups we need to remove.
        List<string> removeGroups = [];
        foreach (var group in existingMemberGroups)
        {
            if (!currentGroups.InvariantContains(group))
            {
                removeGroups.Add(group);
            }
        }

        memberService.DissociateRoles(new[] { item.Id }, removeGroups.ToArray());
    }

    protected override Attempt<IMember?> FindOrCreate(XElement node)
    {

        // An existing member is reused first. Otherwise a new one needs a non-blank email,
        // username, name and member type from Info.
        var member = FindItem(node);
        if (member != null) return Attempt.Succeed(member);

        var info = node.Element("Info");
        if (info != null)
        {
            var email = info.Element("Email").ValueOrDefault(string.Empty);
            var username = info.Element("Username").ValueOrDefault(string.Empty);
            // The name falls back to the username when there is no NodeName element or it has no
            // Default attribute.
            var name = username;
            if (info.Element("NodeName") != null)
                name = info.Element("NodeName").Attribute("Default").ValueOrDefault(username);

            var memberType = info.Element("MemberType").ValueOrDefault(string.Empty);

            if (!string.IsNullOrWhiteSpace(email) &&
                !string.IsNullOrWhiteSpace(name) &&
                !string.IsNullOrWhiteSpace(username) &&
                !string.IsNullOrWhiteSpace(memberType))
            {
                // CreateMember builds the member here; the second pass saves it after applying its
                // properties.
                return Attempt.Succeed(memberService.CreateMember(username, email, name, memberType));
            }
        }
        return Attempt.Fail<IMember?>();
    }

    protected override SyncAttempt<XElement> SerializeCore(IMember item, SyncSerializerOptions options)
    {
        // The root element is named after the member type alias, and its children follow in the
        // order Info, Properties, Groups.
        var itemNode = InitializeNode(item, item.ContentType.Alias, options);

        var infoNode = SerializeInfo(item, options);
        var propertyNode = SerializeProperties(item, options);
        var groupsNode = SerializeMembership(item);

        itemNode.Add(infoNode);
        itemNode.Add(propertyNode);
        itemNode.Add(groupsNode);

        return SyncAttempt<XElement>.Succeed(item.Email, itemNode, typeof(IMember), ChangeType.Export);
    }

    protected override XElement SerializeInfo(IMember item, SyncSerializerOptions options)
    {
        var info = base.SerializeInfo(item, options);

        info.Add(new XElement("Email", item.Email));
        info.Add(new XElement("Username", item.Username));
        info.Add(new XElement("MemberType", item.ContentTypeAlias));
        info.Add(new XElement("RawPassword", item.RawPasswordValue));

        return info;
    }

    private XElement SerializeMembership(IMember item)
    {
        // A null role list is treated as no groups, which gives an empty Groups element.
        var currentGroups = memberService.GetAllRoles(item.Id);
        if (currentGroups == null)
            currentGroups = Enumerable.Empty<string>();

        var node = new XElement("Groups");
        // Sorting the names keeps the exported Groups order the same whatever order the service
        // returns them in.
        var sorted = currentGroups.OrderBy(x => x);
        foreach (var group in sorted)
        {
            node.Add(new XElement("Group", group));
        }

        return node;
    }

    /// <summary>
    /// Creating a member from an alias alone always fails; new members are made in FindOrCreate
    /// from the Info block.
    /// </summary>
    protected override Attempt<IMember?> CreateItem(string alias, ITreeEntity? parent, string itemType)
        => Attempt.Fail<IMember?>();

    protected override IMember? FindAtRoot(string alias) => memberService.GetByEmail(alias);
    public override IMember? FindItem(int id) => memberService.GetById(id);
    public override IMember? FindItem(Guid key) => memberService.GetByKey(key);

    public override void SaveItem(IMember item) => memberService.Save(item);
    public override void DeleteItem(IMember item) => memberService.Delete(item);

    public override string ItemAlias(IMember item) => item.Email!;

    /// <summary>
    /// Trashed state is always reported as no change, so nothing is moved or restored for members.
    /// </summary>
    protected override uSyncChange HandleTrashedState(IMember item, bool trashed, Guid restoreParentKey)
        => uSyncChange.NoChange($"Member/{item.Name}", item.Name);
}
