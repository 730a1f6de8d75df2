using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.Core.Cache;
using uSync.Core.Dependency;
using uSync.Core.Mapping;
using uSync.Expansions.Core.Dependency;

namespace uSync.PeopleEdition.Checkers;

/// <summary>
/// Reports members, their member type and their member groups as dependencies.
/// </summary>
public class MemberChecker : ContentBaseChecker,
    ISyncDependencyChecker<IMember>
{
    public readonly IMemberService memberService;
    public readonly IMemberGroupService groupService;

    /// <summary>
    ///  the dependency checker for members
    /// </summary>
    public MemberChecker(
        IEntityService entityService,
        IMemberService memberService,
        IMemberGroupService groupService,
        SyncEntityCache entityIdCache,
        Lazy<SyncValueMapperCollection> mappers)
        : base(entityService, UmbracoObjectTypes.MemberType, entityIdCache, mappers)
    {
        // Members are the objects checked; the MemberType passed to the base constructor is the
        // content type their dependencies point at.
        ObjectType = UmbracoObjectTypes.Member;

        this.memberService = memberService;
        this.groupService = groupService;
    }

    /// <summary>
    ///  gets a items dependencies
    /// </summary>
    /// <remarks>
    ///  calculates all the dependencies of a member
    ///  
    ///  the member itself, its content type if properties are included,
    ///  and its member groups.
    /// </remarks>
    public IEnumerable<uSyncDependency> GetDependencies(IMember item, DependencyFlags flags)
    {
        var dependencies = new List<uSyncDependency>();

        // gives the item a dependency on it's own ID
        // allows the dependency checker to collect all 
        // dependencies grouped by key as it goes. 
        dependencies.Add(new()
        {
            Order = DependencyOrders.MemberTypes + 10,
            Udi = item.GetUdi(),
            Flags = DependencyFlags.None
        });

        // we need to fix the document type with a dependency on content
        // if the content has properties for that doc type.
        if (flags.HasFlag(DependencyFlags.IncludeProperties))
        {
            var docTypeDependency = CalcDocTypeDependency(item);
            if (docTypeDependency is not null)
                dependencies.Add(docTypeDependency);
        }

        dependencies.AddRange(CalcGroupDependency(item));

        return dependencies;
    }

    public IEnumerable<uSyncDependency> CalcGroupDependency(IMember item)
    {
        var dependencies = new List<uSyncDependency>();

        // Roles come back as names, so each is resolved to a group by name; names with no matching
        // group are skipped.
        var roles = memberService.GetAllRoles(item.Id);
        foreach (var role in roles)
        {
            var group = groupService.GetByName(role);
            if (group != null)
            {
                dependencies.Add(new()
                {
                    Udi = group.GetUdi(),
                    Order = DependencyOrders.MemberTypes + 20
                });
            }
        }

        return dependencies;
    }

    protected override IContentBase? GetItemById(int id)
        => memberService.GetById(id);
}
