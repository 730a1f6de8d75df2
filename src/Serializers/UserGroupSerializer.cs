/*
 * Converts user groups to and from uSync XML in two passes. On import, the first pass finds the
 * group by alias or creates it and copies the Info fields. The second pass then applies sections,
 * per-node permissions and language access, and saves the group. Export writes the same Info,
 * AssignedPermissions and optional Languages elements. Start nodes and node permissions travel as
 * entity Guids, mapped to and from local int ids through the entity service. Language access is
 * read and written by reflection, only when the capability checker allows it, and failures are
 * logged instead of thrown.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Extensions;

using uSync.Core;
using uSync.Core.Models;
using uSync.Core.Serialization;

namespace uSync.PeopleEdition.Serializers;

[SyncSerializer("F57EC2BE-E816-48BC-9EA8-6670E33CD442", "User Group Serializer", "UserGroup", IsTwoPass = true)]
public class UserGroupSerializer : SyncSerializerBase<IUserGroup>, ISyncSerializer<IUserGroup>
{
    private readonly IUserService userService;
    private readonly IShortStringHelper shortStringHelper;
    private readonly ILocalizationService _localizationService;
    private readonly uSyncCapabilityChecker _capabilityChecker;

    // language permissions fields / properties
    private readonly string _languageNodeName = "Languages";
    /// <summary>
    /// These strings are looked up by reflection on the group's runtime type, so they must match
    /// its public member names exactly. If a name is not found, reads return default and writes
    /// return false, and language data is skipped without error.
    /// </summary>
    private readonly string _allowedLanguagesPropName = "AllowedLanguages";
    private readonly string _hasAccessToAllLanguagesPropName = "HasAccessToAllLanguages";
    private readonly string _clearAllLanguagesMethodName = "ClearAllowedLanguages";
    private readonly string _addAllowedLanguageMethodName = "AddAllowedLanguage";

    public UserGroupSerializer(
        IEntityService entityService,
        ILogger<UserGroupSerializer> logger,
        IUserService userService,
        IShortStringHelper shortStringHelper,
        uSyncCapabilityChecker capabilityChecker,
        ILocalizationService localizationService)
        : base(entityService, logger)
    {
        this.userService = userService;
        this.shortStringHelper = shortStringHelper;
        _capabilityChecker = capabilityChecker;
        _localizationService = localizationService;
    }

    #region Deserialize
    protected override SyncAttempt<IUserGroup> DeserializeCore(XElement node, SyncSerializerOptions options)
    {
        // The group is matched by alias only, because FindItem(Guid) always returns null.
        var item = FindOrCreate(node);

        DeserializeBase(item, node);

        return SyncAttempt<IUserGroup>.Succeed(item.Name, item, ChangeType.Import);
    }

    public override SyncAttempt<IUserGroup> DeserializeSecondPass(IUserGroup item, XElement node, SyncSerializerOptions options)
    {
        // Sections and language settings are applied to the in-memory item and persisted by the
        // Save below. Assigned permissions are written straight through the user service against
        // item.Id.
        DeserializeSections(item, node);
        DeserializeAssignedPermissions(item, node);
        DeserializeLanguagePermissions(item, node);
        userService.Save(item);


        return base.DeserializeSecondPass(item, node, options);
    }

    private void DeserializeBase(IUserGroup item, XElement node)
    {
        var info = node.Element("Info");
        if (info == null) return;

        // A missing Icon element yields an empty string, which replaces the current icon.
        var icon = info.Element("Icon").ValueOrDefault(string.Empty);
        if (item.Icon != icon) item.Icon = icon;

        var groupName = info.Element("Name").ValueOrDefault(string.Empty);
        if (!string.IsNullOrEmpty(groupName) && item.Name != groupName) item.Name = groupName;

        // GetItemId maps the stored Guid back to an int. The null marker gives 0, which becomes
        // null here. Guid.Empty or an unresolved key gives -1, which is stored as is. A found key
        // gives that entity's local id.
        var startContent = GetItemId(info.Element("StartContentId").ValueOrDefault<Guid>(Guid.Empty));
        if (item.StartContentId != startContent)
        {
            if (startContent == 0) item.StartContentId = null;
            else item.StartContentId = startContent;
        }

        var startMedia = GetItemId(info.Element("StartMediaId").ValueOrDefault<Guid>(Guid.Empty));
        if (item.StartMediaId != startMedia)
        {
            if (startMedia == 0) item.StartMediaId = null;
            else item.StartMediaId = startMedia;
        }

        // An empty or missing Permission element leaves the group's default permissions untouched.
        var permissions = info.Element("Permission").ValueOrDefault(string.Empty).ToDelimitedList();
        if (permissions.Count > 0 && item.Permissions != permissions)
        {
            item.Permissions = permissions;
        }
    }


    private void DeserializeSections(IUserGroup item, XElement node)
    {
        var info = node.Element("Info");
        if (info == null) return;

        // An empty Sections list skips both adding and removing, so existing sections stay as they
        // are.
        var sections = info.Element("Sections").ValueOrDefault(string.Empty).ToDelimitedList()
            .OrderBy(x => x);

        if (sections.Any())
        {
            foreach (var section in sections)
            {
                // InvariantContains compares case-insensitively, so "Content" and "content" count
                // as the same section.
                if (!item.AllowedSections.InvariantContains(section))
                    item.AddAllowedSection(section);
            }

            // remove anything not in the sections list.
            var toRemove = new List<string>();
            foreach (var section in item.AllowedSections)
            {
                if (!sections.InvariantContains(section)) toRemove.Add(section);
            }

            // remove outside of the loop (can't remove while in foreach)
            foreach (var section in toRemove)
            {
                item.RemoveAllowedSection(section);
            }
        }
    }

    private void DeserializeAssignedPermissions(IUserGroup item, XElement node)
    {
        var assignedPermissions = new Dictionary<int, string[]>();

        var permissionsX = node.Element("AssignedPermissions");
        // A missing element leaves node permissions untouched. An empty element removes them all,
        // because nothing in the file keeps any current entry.
        if (permissionsX == null) return;

        foreach (var pNodeX in permissionsX.Elements("Permission"))
        {
            var key = pNodeX.Attribute("Key").ValueOrDefault(Guid.Empty);
            if (key == Guid.Empty) continue;
            var permissions = pNodeX.ValueOrDefault(string.Empty);
            if (string.IsNullOrWhiteSpace(permissions)) continue;

            // Keys that do not resolve to a local entity are dropped, so permissions on nodes
            // absent from this site are skipped.
            var entitySlim = entityService.Get(key);
            if (entitySlim != null)
                assignedPermissions.Add(entitySlim.Id, permissions.Split([','], StringSplitOptions.RemoveEmptyEntries));
        }

        var current = userService.GetPermissions(item, true)
                    .ToDictionary(x => x.EntityId, x => x);

        if (assignedPermissions != null)
        {
            // Remove old permissions.
            var toRemove = current.Keys.Except(assignedPermissions.Select(x => x.Key));
            foreach (var id in toRemove)
            {
                userService.RemoveUserGroupPermissions(item.Id, id);
            }

            foreach (var permission in assignedPermissions)
            {
                // Only the first character of each comma-separated token is passed on. For
                // example, "F,U" becomes the chars 'F' and 'U' for that node.
                userService.ReplaceUserGroupPermissions(item.Id, permission.Value.Select(x => x[0]), permission.Key);
            }
        }
    }

    #endregion

    #region Serialization

    private IUserGroup FindOrCreate(XElement node)
    {
        var item = FindItem(node);
        if (item != null) return item;

        // A new group gets only its alias here; name, icon and the rest come from DeserializeBase.
        return new UserGroup(shortStringHelper)
        {
            Alias = node.GetAlias()
        };
    }

    protected override SyncAttempt<XElement> SerializeCore(IUserGroup item, SyncSerializerOptions options)
    {
        // The Key attribute is derived from the alias hash, so the same alias produces the same
        // key on every site.
        var node = new XElement(ItemType,
            new XAttribute("Key", ItemKey(item)),
            new XAttribute("Alias", item.Alias));

        node.Add(SerializeBase(item));
        node.Add(SerializeAssignedPermissions(item));
        node.Add(SerializeLanguagePermissions(item));
        return SyncAttempt<XElement>.Succeed(item.Name, node, typeof(IUserGroup), ChangeType.Export);
    }

    private XElement SerializeBase(IUserGroup item)
    {
        // The start node ids are written as Guids through GetItemKey, and default permissions go
        // in a CDATA block as a comma-separated list.
        var node = new XElement("Info",
            new XElement("Sections", string.Join(",", item.AllowedSections)),
            new XElement("Icon", item.Icon),
            new XElement("Name", item.Name),
            new XElement("StartContentId", GetItemKey(item.StartContentId)),
            new XElement("StartMediaId", GetItemKey(item.StartMediaId)),
            new XElement("Permission", new XCData(string.Join(",", item.Permissions)))
            );

        return node;
    }

    private XElement? SerializeAssignedPermissions(IUserGroup item)
    {
        var permissions = userService.GetPermissions(item, true).ToList();

        var ids = permissions.Select(x => x.EntityId).ToList();

        var allItems = new List<IEntitySlim>();
        // Ids are resolved in batches of 2000, and only as Document entities. Permission entries
        // on other entity types never enter the map and are left out of the export.
        foreach (var batch in ids.InGroupsOf(2000))
        {
            allItems.AddRange(
                entityService.GetAll(UmbracoObjectTypes.Document, [.. batch]));
        }

        var map = allItems.ToDictionary(k => k.Id, v => v.Key);

        // save node, so we always have a node to save and replace if needed.
        var permissionsNode = new XElement("AssignedPermissions");
        if (permissions.Count > 0)
        {
            foreach (var permission in permissions)
            {
                if (map.ContainsKey(permission.EntityId))
                {
                    var key = map[permission.EntityId];
                    permissionsNode.Add(new XElement("Permission",
                        new XAttribute("Key", key),
                        new XCData(string.Join(",", permission.AssignedPermissions))));
                }
            }
        }

        return permissionsNode;
    }


    private XElement? SerializeLanguagePermissions(IUserGroup item)
    {
        // Returning null means XElement.Add adds nothing, so no Languages element is written.
        if (!_capabilityChecker.HasGroupLanguagePermissions) return null;

        try
        {
            var permissionsNode = new XElement(_languageNodeName);

            // Either helper may return null, and the element is then simply omitted.
            permissionsNode.Add(GetHasAccessToAllLanguages(item));
            permissionsNode.Add(GetAllowedLanguages(item));

            return permissionsNode;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Unable to serialize allowed languages");
        }

        return null;
    }

    private TValue? GetItemPropertyValue<TValue>(IUserGroup item, string name)
    {
        // GetProperty finds only a public property on the concrete type. The result is default
        // when the property is missing, its value is null, or conversion to TValue fails.
        var property = item.GetType().GetProperty(name);
        if (property == null) return default;

        var value = property.GetValue(item);
        if (value == null) return default;

        var result = value.TryConvertTo<TValue>();
        if (!result.Success) return default;

        return result.Result;
    }

    private bool SetItemPropertyValue<TValue>(IUserGroup item, string name, TValue value)
    {
        var property = item.GetType().GetProperty(name);
        if (property == null) return false;

        // Throws if the property is read-only; callers run this inside a try block that logs the
        // failure.
        property.SetValue(item, value);
        return true;
    }

    private XElement? GetHasAccessToAllLanguages(IUserGroup item)
    {
        // Reading as bool? lets a missing property come back as null, so the element is left out
        // instead of written as false.
        var value = GetItemPropertyValue<bool?>(item, _hasAccessToAllLanguagesPropName);
        if (value == null) return null;

        return new XElement(_hasAccessToAllLanguagesPropName, value);
    }

    private XElement? GetAllowedLanguages(IUserGroup item)
    {
        // The allowed languages are read from the group as loaded by id from the user service, not
        // from the passed item.
        var group = userService.GetUserGroupById(item.Id);
        if (group == null) return null;

        var value = GetItemPropertyValue<IEnumerable<int>>(group, _allowedLanguagesPropName);
        if (value == null || !value.Any()) return null;

        // Language ids are written as ISO codes. For example, ids 1 and 2 become "en-US,da-DK". An
        // id with no language falls back to its number as text.
        return new XElement(_allowedLanguagesPropName,
            string.Join(",", value.Select(x => GetLanguageIsoName(x))));
    }

    private string GetLanguageIsoName(int language)
    {
        var lang = _localizationService.GetLanguageById(language);

        return lang?.IsoCode ?? language.ToString();
    }

    private int GetLanguageIdFromIso(string isoName)
    {
        var lang = _localizationService.GetLanguageByIsoCode(isoName);

        // -1 signals an unknown ISO code, and the caller skips it.
        return lang?.Id ?? -1;
    }

    private void DeserializeLanguagePermissions(IUserGroup item, XElement node)
    {
        if (!_capabilityChecker.HasGroupLanguagePermissions) return;

        try
        {
            var languageNode = node.Element(_languageNodeName);
            if (languageNode == null) return;

            var hasAccessNode = languageNode.Element(_hasAccessToAllLanguagesPropName);
            // A missing element reads as false. It is written only when it differs from the
            // current value, which reads as false if the property is absent.
            var accessAllLanguages = hasAccessNode.ValueOrDefault(false);
            var hasAccessCurrent = GetItemPropertyValue<bool>(item, _hasAccessToAllLanguagesPropName);
            if (accessAllLanguages != hasAccessCurrent)
            {
                SetItemPropertyValue(item, _hasAccessToAllLanguagesPropName, accessAllLanguages);
            }

            var languageElement = languageNode.Element(_allowedLanguagesPropName);
            var allowedLanguages = languageElement.ValueOrDefault(string.Empty).ToDelimitedList();
            // An empty list leaves allowed languages unchanged. Otherwise they are cleared and
            // rebuilt, so "en-US,xx" keeps only en-US when xx is not a known code.
            if (allowedLanguages.Count > 0)
            {
                var clearMethod = item.GetType().GetMethod(_clearAllLanguagesMethodName);
                // Both methods must exist, with the add method taking a single int, or the list is
                // not touched at all.
                var addMethod = item.GetType().GetMethod(_addAllowedLanguageMethodName, [typeof(int)]);

                if (addMethod != null && clearMethod != null)
                {
                    clearMethod.Invoke(item, null);

                    foreach (var allowed in allowedLanguages)
                    {
                        var id = GetLanguageIdFromIso(allowed);
                        if (id != -1)
                        {
                            addMethod.Invoke(item, [id]);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged rather than rethrown, so the second pass still reaches Save.
            logger.LogWarning(ex, "Error setting language permissions for group {name}", item?.Name ?? "unknown");
        }
    }

    #endregion

    #region helpers

    /// <summary>
    /// This fixed Guid is derived from -10 and marks a start node that was null on export, so it
    /// can be told apart from an unset or missing node.
    /// </summary>
    private static Guid _nullValueGuid = (-10).ToGuid();

    /// <summary>
    /// Traced cases: null gives the marker, a positive id found locally gives its key, and a
    /// positive id not found also gives the marker. Zero or a negative id gives Guid.Empty, so -1
    /// exports as Guid.Empty and imports back as -1.
    /// </summary>
    private Guid GetItemKey(int? id)
    {
        if (id.HasValue)
        {
            if (id.Value > 0)
            {
                var item = entityService.Get(id.Value);
                if (item != null) return item.Key;
            }
            else
            {
                return Guid.Empty;
            }
        }
        return _nullValueGuid;
    }

    private int GetItemId(Guid key)
    {
        if (key != Guid.Empty)
        {
            // The marker turns back into 0, which DeserializeBase converts to a null start node.
            if (key == _nullValueGuid) return 0;

            var item = entityService.Get(key);
            if (item != null)
            {
                return item.Id;
            }
        }

        return -1;
    }
    #endregion


    #region Item Methods

    /// <summary>
    /// Lookups by key and by int id both return null, so every match goes through the alias.
    /// </summary>
    public override IUserGroup? FindItem(Guid key)
        => null;

    public override IUserGroup? FindItem(string alias)
        => userService.GetUserGroupByAlias(alias);

    public override string ItemAlias(IUserGroup item)
        => item.Alias;

    /// <summary>
    /// Renaming a group's alias changes its key, so it is then treated as a different item.
    /// </summary>
    public override Guid ItemKey(IUserGroup item)
        => item.Alias.GetDeterministicHashCode().ToGuid();

    public override void SaveItem(IUserGroup item)
        => userService.Save(item);

    public override void DeleteItem(IUserGroup item)
        => userService.DeleteUserGroup(item);
    public override IUserGroup? FindItem(int id) => null;

    #endregion
}
