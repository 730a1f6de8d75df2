/*
 * Reports a public access entry as one dependency on the content node it protects, keyed by that
 * node and ordered just after media.
 */
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.Core.Dependency;
using uSync.Expansions.Core.Dependency;

namespace uSync.PeopleEdition.Checkers;

/// <summary>
///  dependency checker for public access (protect) entries. 
/// </summary>
public class PublicAccessChecker(IContentService contentService)
    : ISyncDependencyChecker<PublicAccessEntry>
{
    /// <summary>
    ///  object type (unknown)
    /// </summary>
    public UmbracoObjectTypes ObjectType => UmbracoObjectTypes.Unknown;

    public IEnumerable<uSyncDependency> GetDependencies(PublicAccessEntry item, DependencyFlags flags)
    {
        var content = contentService.GetById(item.ProtectedNodeId);
        // The Udi combines the "protect" type with the content key, so it matches the one
        // ContentPublicAccessChecker builds for the same node. Media + 101 sorts protection after
        // media items.
        return new uSyncDependency
        {
            Name = $"Protect {content!.Name}",
            Order = DependencyOrders.Media + 101,
            Udi = new GuidUdi("protect", content.Key),
            Flags = DependencyFlags.IncludeProtection
        }.AsEnumerableOfOne();
    }
}
