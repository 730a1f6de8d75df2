/*
 * Gives users a tracker built on SyncXmlTracker, handing it the injected serializer collection.
 */
using Umbraco.Cms.Core.Models.Membership;

using uSync.Core.Serialization;
using uSync.Core.Tracking;

namespace uSync.PeopleEdition.Tracker;

public class UserTracker : SyncXmlTracker<IUser>
{
    public UserTracker(SyncSerializerCollection serializers)
        : base(serializers)
    { }
}
