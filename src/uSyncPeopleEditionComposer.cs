/*
 * Runs after the uSync Expansions core composer during Umbraco startup and registers the People
 * add-on through AdduSyncPeople.
 */
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;

using uSync.Expansions.Core;
using uSync.PeopleEdition;

namespace uSync.PeopleEdition
{
    [ComposeAfter(typeof(uSyncExpansionsCoreComposer))]
    public class uSyncPeopleEditionComposer : IComposer
    {
        public void Compose(IUmbracoBuilder builder)
        {
            builder.AdduSyncPeople();
        }
    }
}
