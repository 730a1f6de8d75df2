using System.Linq;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Manifest;

using uSync.BackOffice.Models;
using uSync.Expansions.Core;

namespace uSync.PeopleEdition
{
    /// <summary>
    ///  Represents the uSync People Addon used to listing extra information about
    ///  the people and their interactions with Umbraco.
    /// </summary>
    public class PeopleEdition : ISyncAddOn, ISyncExpansion
    {
        /// <summary>
        ///  Name of the addon
        /// </summary>
        public const string AppName = "PeopleEdition";

        /// <summary>
        ///  Alias for the addon
        /// </summary>
        internal const string AppAlias = "people";

        /// <summary>
        ///  The entity type for the user serializer.
        /// </summary>
        public const string UserEntityType = "user";

        /// <summary>
        ///  The entity type for the user group serializer.
        /// </summary>
        public const string UserGroupEntityType = "user-group";

        /// <summary>
        ///  The current version (from the assembly)
        /// </summary>
        public static string AppVersion => typeof(PeopleEdition).Assembly.GetName().Version.ToString(3);

        /// <inheritdoc/>
        public string Name => AppName;

        /// <inheritdoc/>
        public string Version => AppVersion;

        /// <inheritdoc/>
        public string Icon => "icon-user";

        /// <inheritdoc/>
        public string View => "";

        /// <inheritdoc/>
        public string Alias => AppAlias;

        /// <inheritdoc/>
        public string DisplayName => "People";

        /// <inheritdoc/>
        public int SortOrder => 25;

        /// <inheritdoc/>
        public int TrialPeriod => 60;

        /// <summary>
        ///  Handler ordering priorities.
        /// </summary>
        /// <remarks>
        ///  These numbers should be relativly unique across uSync projects.
        /// </remarks>
        public static class Priorites
        {
            /// <summary>
            ///  Priority used by members serializer
            /// </summary>
            public const int Members = 1047;

            /// <summary>
            ///  Priority used by members group serializer
            /// </summary>
            public const int MemberGroups = 1046;

            /// <summary>
            ///  Priority used by the users serializer
            /// </summary>
            public const int Users = 990;

            /// <summary>
            ///  Priority used by the user groups serializer.
            /// </summary>
            public const int UserGroups = 980;

            /// <summary>
            ///  Priority used by the public access serializer
            /// </summary>
            public const int PublicAccess = 1048;
        }
    }
}
