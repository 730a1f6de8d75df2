/*
 * Registers the People add-on with Umbraco. It pulls in the shared core setup, registers UDI types
 * for users, user groups and "protect" entries, and wires user, user group and public access
 * notifications to their handlers. It then adds a back-office package manifest through a filter
 * that is appended at most once.
 */
using System.Collections.Generic;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Manifest;
using Umbraco.Cms.Core.Notifications;

using uSync.Expansions.Core;
using uSync.PeopleEdition.Handlers;

namespace uSync.PeopleEdition
{

    /// <summary>
    ///  register uSync with Umbraco :)
    /// </summary>
    public static class PeopleEditionBuilderExtensions
    {
        /// <summary>
        ///  Add all the uSyncExpansions default elements to Umbraco.
        /// </summary>
        public static IUmbracoBuilder AdduSyncPeople(this IUmbracoBuilder builder)
        {
            builder.AdduSyncCompleteCore();

            // User and user-group UDIs carry string ids, while "protect" UDIs carry a Guid, so
            // UdiParser can parse each of these kinds.
            UdiParser.RegisterUdiType(PeopleEdition.UserEntityType, UdiType.StringUdi);
            UdiParser.RegisterUdiType(PeopleEdition.UserGroupEntityType, UdiType.StringUdi);
            UdiParser.RegisterUdiType("protect", UdiType.GuidUdi);

            builder.AddNotificationHandler<UserSavedNotification, UserHandler>()
                .AddNotificationHandler<UserDeletedNotification, UserHandler>()
                .AddNotificationHandler<UserGroupDeletedNotification, UserGroupHandler>()
                .AddNotificationHandler<PublicAccessEntrySavedNotification, PublicAccessHandler>()
                .AddNotificationHandler<PublicAccessEntryDeletedNotification, PublicAccessHandler>();

            builder.AddPeopleEditionAssets();
            return builder;
        }

        /// <summary>
        ///  Add uSyncExpansions manifests to back office
        /// </summary>
        private static IUmbracoBuilder AddPeopleEditionAssets(this IUmbracoBuilder builder)
        {
            // The Has check stops a second call to AdduSyncPeople from appending the filter again,
            // which would add the package manifest twice.
            if (builder.ManifestFilters().Has<uSyncPeopleEditionAssetsFilter>()) return builder;
            builder.ManifestFilters().Append<uSyncPeopleEditionAssetsFilter>();
            return builder;
        }

        /// <summary>
        /// Adds one manifest named "uSync PeopleEdition" that carries the assembly's three-part
        /// version (major.minor.build).
        /// </summary>
        internal class uSyncPeopleEditionAssetsFilter : IManifestFilter
        {
            /// <inheritdoc />
            public void Filter(List<PackageManifest> manifests) =>
                manifests.Add(new PackageManifest
                {
                    PackageName = $"uSync {PeopleEdition.AppName}",
                    Version = PeopleEdition.AppVersion
                });
        }
    }
}
