/*
 * Gives user groups a tracker built on SyncXmlTracker, handing it the injected serializer
 * collection.
 */
using Umbraco.Cms.Core.Models.Membership;

using uSync.Core.Serialization;
using uSync.Core.Tracking;

namespace uSync.PeopleEdition.Tracker;

public class UserGroupTracker : SyncXmlTracker<IUserGroup>
{
    public UserGroupTracker(SyncSerializerCollection serializers)
        : base(serializers)
    { }
}
