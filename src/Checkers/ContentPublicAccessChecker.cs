using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.Core.Dependency;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Extensions;

namespace uSync.PeopleEdition.Checkers;

/// <summary>
///  gives protect Setting as  dependencies on content items. 
/// </summary>
public class ContentPublicAccessChecker(IPublicAccessService publicAccessService)
    : ISyncDependencyChecker<IContent>
{
    /// <summary>
    ///  object type (unknown)
    /// </summary>
    public UmbracoObjectTypes ObjectType => UmbracoObjectTypes.Unknown;

    /// <summary>
    ///  if we are even checking for dependencies (only if the flag is passed in)
    /// </summary>
    public IEnumerable<uSyncDependency> GetDependencies(IContent item, DependencyFlags flags)
    {
        // Protection is only reported when the caller asks for it with IncludeProtection.
        if (!flags.Contains(DependencyFlags.IncludeProtection))
            return Enumerable.Empty<uSyncDependency>();

        var entry = publicAccessService.GetEntryForContent(item);

        if (entry is not null)
        {
            // Order Media + 101 puts protection after media, so the protected content and its
            // media can already be in place.
            return new uSyncDependency
            {
                Name = $"Protect {item.Name}",
                Order = DependencyOrders.Media + 101,
                Udi = new GuidUdi("protect", item.Key),
                Flags = DependencyFlags.IncludeProtection
            }.AsEnumerableOfOne();
        }

        return Enumerable.Empty<uSyncDependency>();
    }
}
