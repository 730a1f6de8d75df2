/*
 * Gives member groups a tracker built on SyncXmlTracker, handing it the injected serializer
 * collection.
 */
using Umbraco.Cms.Core.Models;

using uSync.Core.Serialization;
using uSync.Core.Tracking;

namespace uSync.PeopleEdition.Tracker;

public class MemberGroupTracker : SyncXmlTracker<IMemberGroup>
{
    public MemberGroupTracker(SyncSerializerCollection serializers)
        : base(serializers)
    { }
}
