/*
 * Gives public access entries a tracker built on SyncXmlTracker, handing it the injected
 * serializer collection.
 */
using Umbraco.Cms.Core.Models;

using uSync.Core.Serialization;
using uSync.Core.Tracking;

namespace uSync.PeopleEdition.Tracker;

public class PublicAccessTracker : SyncXmlTracker<PublicAccessEntry>
{
    public PublicAccessTracker(SyncSerializerCollection serializers)
        : base(serializers)
    { }
}
