using Umbraco.Cms.Core.Models;
using Umbraco.Extensions;

using uSync.Core.Dependency;

namespace uSync.PeopleEdition.Checkers;

/// <summary>
///  checker to add member group as a dependency
/// </summary>
public class MemberGroupChecker : ISyncDependencyChecker<IMemberGroup>
{
    /// <summary>
    ///  we check member groups
    /// </summary>
    public UmbracoObjectTypes ObjectType => UmbracoObjectTypes.MemberGroup;

    /// <summary>
    ///  get the member group items dependency (itself), so if other things go looking for this
    ///  everything knows this needs to be done before it
    /// </summary>
    public IEnumerable<uSyncDependency> GetDependencies(IMemberGroup item, DependencyFlags flags) => new List<uSyncDependency>
            {
                new()
                {
                    // Order MemberTypes + 5 places groups before members (+10), which are listed
                    // in the member checker.
                    Order = DependencyOrders.MemberTypes + 5,
                    Udi = item.GetUdi(),
                    Flags = DependencyFlags.None
                }
            };
}
