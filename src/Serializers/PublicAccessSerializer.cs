/*
 * Converts Umbraco public access entries, which protect a content node behind a login page, a
 * no-access page and a set of rules, to and from uSync XML. Export looks up the protected node and
 * writes its key and name, an info block with content paths and the keys of the two pages, and the
 * rules. Import resolves all three nodes by key, reuses or creates the entry for the protected
 * node, brings its rules in line with the file and saves it. Content paths and the lookup of the
 * protected node both go through the content serializer, fetched from the lazily resolved sync
 * item factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

using uSync.Core;
using uSync.Core.Models;
using uSync.Core.Serialization;

namespace uSync.PeopleEdition.Serializers
{
    [SyncSerializer("1FAC7264-6059-4C27-8DF2-94C18B054AEC", "Public Access Serializer", "protect")]
    public class PublicAccessSerializer : SyncSerializerBase<PublicAccessEntry>, ISyncSerializer<PublicAccessEntry>
    {
        private readonly IPublicAccessService publicAccessService;
        private readonly IContentService contentService;
        /// <summary>
        /// Resolved only on first use, in GetItemPath and DeserializeCore, to fetch the serializer
        /// registered as "ContentSerializer".
        /// </summary>
        private readonly Lazy<ISyncItemFactory> syncItemFactory;

        public PublicAccessSerializer(
            IEntityService entityService,
            IPublicAccessService publicAccessService,
            IContentService contentService,
            Lazy<ISyncItemFactory> syncItemFactory,
            ILogger<PublicAccessSerializer> logger)
            : base(entityService, logger)
        {
            this.publicAccessService = publicAccessService;
            this.contentService = contentService;
            this.syncItemFactory = syncItemFactory;
        }


        /// <summary>
        /// The element is keyed by the protected content node's key and name, not the entry's own
        /// key. For a page with key K named "Members" the result is an element with Key=K and
        /// Alias="Members", which FindItem(Guid) and DeserializeCore look up through the content
        /// node.
        /// </summary>
        protected override SyncAttempt<XElement> SerializeCore(PublicAccessEntry item, SyncSerializerOptions options)
        {
            var node = GetNodeFromId(item.ProtectedNodeId);

            var itemXml = new XElement(ItemType,
                new XAttribute(uSyncConstants.Xml.Key, node.Key),
                new XAttribute(uSyncConstants.Xml.Alias, node.Name));

            // The path of the protected node is written next to the login and no-access nodes,
            // which are each written as a key attribute plus their path as text.
            var infoXml = new XElement(uSyncConstants.Xml.Info,
                                    new XElement("Path", GetItemPath(node.Id)),
                                    SerializeNode("LoginNode", item.LoginNodeId),
                                    SerializeNode("NoAccessNode", item.NoAccessNodeId));

            itemXml.Add(infoXml);
            itemXml.Add(SerializeRules(item));

            return SyncAttempt<XElement>.SucceedIf(itemXml != null, item.Key.ToString(), itemXml, typeof(PublicAccessEntry), ChangeType.Export);
        }

        /// <summary>
        /// An unset id (zero or less) gets Guid.Empty as its key, so on import GetNodeFromKey
        /// returns null for it.
        /// </summary>
        private XElement SerializeNode(string name, int id)
        {
            return new XElement(name,
                new XAttribute(uSyncConstants.Xml.Key, GetNodeKey(id)),
                GetItemPath(id));

        }

        /// <summary>
        /// Rules are sorted by value so repeated exports of the same rules produce the same XML. An
        /// entry with no rules still gets an empty Rules element.
        /// </summary>
        private XElement SerializeRules(PublicAccessEntry item)
        {
            var element = new XElement("Rules");
            if (item.Rules != null && item.Rules.Any())
            {
                foreach (var rule in item.Rules.OrderBy(x => x.RuleValue))
                {
                    var ruleNode = new XElement("Rule",
                        new XElement("RuleType", rule.RuleType),
                        new XElement("RuleValue", rule.RuleValue));

                    element.Add(ruleNode);
                }
            }

            return element;
        }


        private Guid GetNodeKey(int id)
        {
            if (id <= 0) return Guid.Empty;

            var content = contentService.GetById(id);
            if (content != null) return content.Key;

            return Guid.Empty;
        }

        /// <summary>
        /// Asks the content serializer for the path so it is built the same way as paths in content
        /// files. The result is an empty string when that serializer is not an
        /// ISyncContentSerializer or the item is null.
        /// </summary>
        private string GetItemPath(IContent item)
        {
            if (syncItemFactory.Value.GetSerializer<IContent>("ContentSerializer")
                is ISyncContentSerializer<IContent> serializer)
            {
                if (item != null)
                    return serializer.GetItemPath(item);
            }

            return string.Empty;

        }

        private string GetItemPath(int id)
            => GetItemPath(contentService.GetById(id));

        /// <summary>
        /// All three nodes are resolved before any change is made. If the protected node, the login
        /// page or the no-access page is missing, the import fails and no entry is created or
        /// altered.
        /// </summary>
        protected override SyncAttempt<PublicAccessEntry> DeserializeCore(XElement node, SyncSerializerOptions options)
        {
            var info = node.Element(uSyncConstants.Xml.Info);

            var loginNode = GetNodeFromKey(info.Element("LoginNode"));
            var noAccessNode = GetNodeFromKey(info.Element("NoAccessNode"));

            // The whole item element is passed, so the content serializer finds the protected node
            // from the key that SerializeCore wrote.
            var contentNode = syncItemFactory.Value.GetSerializer<IContent>("ContentSerializer")
                .FindItem(node);

            if (contentNode == null)
                return SyncAttempt<PublicAccessEntry>.Fail(node.GetAlias(), ChangeType.Fail, "Cannot find content Item");

            if (loginNode == null || noAccessNode == null)
                return SyncAttempt<PublicAccessEntry>.Fail(node.GetAlias(), ChangeType.Fail, "Cannot find login or no access page");

            // A new entry is saved at once with an empty rule list. Rules are applied below and
            // the entry is saved a second time on both paths.
            var publicAccessEntry = publicAccessService.GetEntryForContent(contentNode);
            if (publicAccessEntry == null)
            {
                publicAccessEntry = new PublicAccessEntry(contentNode, loginNode, noAccessNode, new List<PublicAccessRule>());
                publicAccessService.Save(publicAccessEntry);
            }
            else
            {
                // Both pages were resolved by key above, so an existing entry takes them from the file.
                publicAccessEntry.LoginNodeId = loginNode.Id;
                publicAccessEntry.NoAccessNodeId = noAccessNode.Id;
                publicAccessEntry.ProtectedNodeId = contentNode.Id;
            }


            if (publicAccessEntry != null)
                DeserializeRules(publicAccessEntry, node);

            publicAccessService.Save(publicAccessEntry);

            return SyncAttempt<PublicAccessEntry>.Succeed(
                publicAccessEntry.Key.ToString(),
                publicAccessEntry,
                ChangeType.Import);
        }

        /// <summary>
        /// Returns null when the element is absent or its key resolves to Guid.Empty, and
        /// DeserializeCore then fails the import.
        /// </summary>
        private IContent GetNodeFromKey(XElement node)
        {
            if (node == null) return null;

            var itemKey = node.Attribute(uSyncConstants.Xml.Key).ValueOrDefault(Guid.Empty);

            if (itemKey == Guid.Empty) return null;

            return contentService.GetById(itemKey);
        }

        private IContent GetNodeFromId(int id)
            => contentService.GetById(id);

        /// <summary>
        /// Makes the entry's rules match the file, treating a rule as equal only when both type and
        /// value match. Rules with a blank type or value are ignored, and an empty Rules element
        /// removes every current rule. For example, with current (RoleName, Admin) and (RoleName,
        /// Editor) and a file holding (RoleName, Editor) and (RoleName, Member), Admin is removed,
        /// Member is added and Editor is left as it is.
        /// </summary>
        private void DeserializeRules(PublicAccessEntry entry, XElement node)
        {
            var candidateRuleValues = new List<PublicAccessRule>();

            var rules = node.Element("Rules");
            if (rules != null && rules.HasElements)
            {
                foreach (var ruleElement in rules.Elements("Rule"))
                {
                    var ruleValue = ruleElement.Element("RuleValue").ValueOrDefault(string.Empty);
                    var ruleType = ruleElement.Element("RuleType").ValueOrDefault(string.Empty);

                    if (!string.IsNullOrWhiteSpace(ruleValue) && !string.IsNullOrWhiteSpace(ruleType))
                    {
                        candidateRuleValues.Add(new PublicAccessRule()
                        {
                            RuleValue = ruleValue,
                            RuleType = ruleType,
                        });
                    }
                }
            }

            // The snapshot keeps the lazy Where queries evaluated against the rules as they were
            // before any RemoveRule or AddRule call changes the entry.
            var currentRules = entry.Rules.ToArray();
            var rulesToRemove = currentRules.Where(rule => !candidateRuleValues.Any(x => x.RuleType == rule.RuleType && x.RuleValue == rule.RuleValue));
            var rulesToAdd = candidateRuleValues.Where(rule => !currentRules.Any(x => x.RuleType == rule.RuleType && x.RuleValue == rule.RuleValue));

            foreach (var r in rulesToRemove)
            {
                entry.RemoveRule(r);
            }

            foreach (var r in rulesToAdd)
            {
                entry.AddRule(r.RuleValue, r.RuleType);
            }
        }

        /// <summary>
        /// The empty marker uses the protected node's key and name, the same identity SerializeCore
        /// writes.
        /// </summary>
        public override SyncAttempt<XElement> SerializeEmpty(PublicAccessEntry item, SyncActionType change, string alias)
        {
            logger.LogDebug("Base: Serializing Empty Element {alias} {change}", alias, change);
            var node = GetNodeFromId(item.ProtectedNodeId);

            var element = XElementExtensions.MakeEmpty(node.Key, change, node.Name);
            return SyncAttempt<XElement>.Succeed("Empty", element, typeof(PublicAccessEntry), ChangeType.NoChange);
        }



        public override void DeleteItem(PublicAccessEntry item)
            => publicAccessService.Delete(item);

        /// <summary>
        /// The key is a content node key, matching the Key attribute written by SerializeCore, not
        /// the entry's own key.
        /// </summary>
        public override PublicAccessEntry FindItem(Guid key)
        {
            var item = contentService.GetById(key);
            if (item != null)
                return publicAccessService.GetEntryForContent(item);

            return null;
        }

        public override PublicAccessEntry FindItem(string alias)
        {
            return null;
        }

        /// <summary>
        /// The alias is the entry's own key, unlike the Alias attribute in the XML, which holds the
        /// protected node's name.
        /// </summary>
        public override string ItemAlias(PublicAccessEntry item)
            => item.Key.ToString();

        public override void SaveItem(PublicAccessEntry item)
            => publicAccessService.Save(item);

        public override PublicAccessEntry FindItem(int id) => null;
    }
}
