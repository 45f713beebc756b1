// Stand-in for Microsoft's TFS client and server: work item queries in a small WIQL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// One row of a link query: a top item (SourceId 0, LinkTypeId 0), or a link from SourceId to TargetId.
    /// </summary>
    public struct WorkItemLinkInfo
    {
        internal WorkItemLinkInfo(int sourceId, int targetId, int linkTypeId)
        {
            SourceId = sourceId;
            TargetId = targetId;
            LinkTypeId = linkTypeId;
        }

        public int SourceId { get; private set; }

        public int TargetId { get; private set; }

        public int LinkTypeId { get; private set; }
    }

    /// <summary>
    /// Only enumeration is offered here; the library's WorkItemCollection also has Count and an
    /// indexer.
    /// </summary>
    public class WorkItemCollection : IEnumerable
    {
        private readonly List<WorkItem> items;

        internal WorkItemCollection(List<WorkItem> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>
    /// SELECT … FROM WorkItems|WorkItemLinks [WHERE condition] [ORDER BY field [ASC|DESC], …] [MODE (MustContain|Recursive)].
    /// A condition is operand = operand or operand &lt;&gt; operand, joined by AND and OR, with parentheses; an operand is a field
    /// ([ref.name], [Source].[ref.name], [Target].[ref.name] or a friendly name), a 'string' or a number. No case counts.
    /// </summary>
    public class Query
    {
        private const string LinkTypeField = "System.Links.LinkType";

        // Gives an operand's text: from the prefix ("source", "target" or null) and the field's reference name,
        // the value on the side that is being matched, or null where the operand is not on that side.
        private delegate string Resolver(string prefix, string field);

        private readonly WorkItemStore store;
        private readonly List<string> tokens;
        private readonly List<KeyValuePair<string, bool>> orderBy = new List<KeyValuePair<string, bool>>();
        private readonly Func<Resolver, bool> where = r => true;
        private int position;

        public Query(WorkItemStore store, string wiql)
        {
            this.store = store;
            tokens = Regex.Matches(wiql, @"\[[^\]]*\](\.\[[^\]]*\])?|'([^']|'')*'|<>|[=(),]|[@\w.-]+|\S").Cast<Match>().Select(m => m.Value).ToList();
            Expect("select");
            while (!Accept("from"))
            {
                Next();
            }
            IsLinkQuery = Accept("workitemlinks");
            if (!IsLinkQuery)
            {
                Expect("workitems");
            }
            if (Accept("where"))
            {
                where = ParseOr();
            }
            if (Accept("order"))
            {
                Expect("by");
                do
                {
                    string prefix;
                    string field = ParseField(out prefix);
                    bool descending = Accept("desc");
                    if (!descending)
                    {
                        Accept("asc");
                    }
                    orderBy.Add(new KeyValuePair<string, bool>(field, descending));
                }
                while (Accept(","));
            }
            if (Accept("mode"))
            {
                Expect("(");
                IsTreeQuery = Accept("recursive");
                if (!IsTreeQuery)
                {
                    Expect("mustcontain");
                }
                Expect(")");
            }
            if (position < tokens.Count)
            {
                throw Error();
            }
        }

        public bool IsLinkQuery { get; private set; }

        public bool IsTreeQuery { get; private set; }

        public WorkItemCollection RunQuery()
        {
            return new WorkItemCollection(TopItems());
        }

        /// <summary>
        /// Each matching item, then its matching links; with MODE (Recursive), the linked items' links too, depth first,
        /// visiting no item twice.
        /// </summary>
        public WorkItemLinkInfo[] RunLinkQuery()
        {
            Dictionary<int, WorkItem> items = store.AllWorkItems().ToDictionary(i => i.Id);
            List<WorkItemLinkInfo> result = new List<WorkItemLinkInfo>();
            HashSet<int> visited = new HashSet<int>();
            foreach (WorkItem item in TopItems())
            {
                if (IsTreeQuery)
                {
                    if (visited.Add(item.Id))
                    {
                        result.Add(new WorkItemLinkInfo(0, item.Id, 0));
                        AddLinks(item, items, visited, result);
                    }
                }
                else
                {
                    List<WorkItemLinkInfo> links = MatchingLinks(item, items).Select(l => new WorkItemLinkInfo(item.Id, l.RelatedWorkItemId, l.LinkTypeEnd.Id)).ToList();
                    if (links.Count > 0)
                    {
                        result.Add(new WorkItemLinkInfo(0, item.Id, 0));
                        result.AddRange(links);
                    }
                }
            }
            return result.ToArray();
        }

        private void AddLinks(WorkItem item, Dictionary<int, WorkItem> items, HashSet<int> visited, List<WorkItemLinkInfo> result)
        {
            foreach (RelatedLink link in MatchingLinks(item, items).Where(l => visited.Add(l.RelatedWorkItemId)))
            {
                result.Add(new WorkItemLinkInfo(item.Id, link.RelatedWorkItemId, link.LinkTypeEnd.Id));
                AddLinks(items[link.RelatedWorkItemId], items, visited, result);
            }
        }

        private IEnumerable<RelatedLink> MatchingLinks(WorkItem item, Dictionary<int, WorkItem> items)
        {
            return item.Links.OfType<RelatedLink>().Where(l => l.LinkTypeEnd != null && items.ContainsKey(l.RelatedWorkItemId) &&
                where((prefix, field) => field == LinkTypeField ? l.LinkTypeEnd.LinkType : prefix == "target" ? Text(items[l.RelatedWorkItemId], field) : null)).ToList();
        }

        private List<WorkItem> TopItems()
        {
            List<WorkItem> items = store.AllWorkItems().Where(i =>
                where((prefix, field) => prefix == "target" || field == LinkTypeField ? null : Text(i, field))).ToList();
            items.Sort((a, b) =>
            {
                foreach (KeyValuePair<string, bool> order in orderBy)
                {
                    object x = a.Get(order.Key), y = b.Get(order.Key);
                    int compared = x is string || y is string ? String.Compare(Text(a, order.Key), Text(b, order.Key), StringComparison.OrdinalIgnoreCase)
                                                              : Comparer<object>.Default.Compare(x, y);
                    if (compared != 0)
                    {
                        return order.Value ? -compared : compared;
                    }
                }
                return a.Id.CompareTo(b.Id);
            });
            return items;
        }

        private static string Text(WorkItem item, string field)
        {
            return Convert.ToString(item.Get(field), CultureInfo.InvariantCulture) ?? "";
        }

        private Func<Resolver, bool> ParseOr()
        {
            Func<Resolver, bool> left = ParseAnd();
            while (Accept("or"))
            {
                Func<Resolver, bool> first = left, second = ParseAnd();
                left = r => first(r) || second(r);
            }
            return left;
        }

        private Func<Resolver, bool> ParseAnd()
        {
            Func<Resolver, bool> left = ParseComparison();
            while (Accept("and"))
            {
                Func<Resolver, bool> first = left, second = ParseComparison();
                left = r => first(r) && second(r);
            }
            return left;
        }

        private Func<Resolver, bool> ParseComparison()
        {
            if (Accept("("))
            {
                Func<Resolver, bool> inner = ParseOr();
                Expect(")");
                return inner;
            }
            Func<Resolver, string> left = ParseOperand();
            bool notEqual = Accept("<>");
            if (!notEqual)
            {
                Expect("=");
            }
            Func<Resolver, string> right = ParseOperand();
            return r =>
            {
                string x = left(r), y = right(r);
                return x == null || y == null || String.Equals(x, y, StringComparison.OrdinalIgnoreCase) != notEqual;
            };
        }

        private Func<Resolver, string> ParseOperand()
        {
            string token = Next();
            double number;
            if (token.Length > 1 && token[0] == '\'' && token[token.Length - 1] == '\'')
            {
                string text = token.Substring(1, token.Length - 2).Replace("''", "'");
                return r => text;
            }
            if (Double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                // A number is compared as text, so 1.0 does not equal an item value of 1, whereas
                // the library compares numbers by value.
                return r => token;
            }
            position--;
            string prefix;
            string field = ParseField(out prefix);
            return r => r(prefix, field);
        }

        /// <summary>
        /// A field by its reference name or its friendly name, in brackets or bare, with [Source]. or [Target]. before it.
        /// </summary>
        private string ParseField(out string prefix)
        {
            string name = Next();
            prefix = null;
            if (name.StartsWith("["))
            {
                string[] parts = name.Substring(1, name.Length - 2).Split(new[] { "].[" }, StringSplitOptions.None);
                name = parts[parts.Length - 1];
                if (parts.Length == 2)
                {
                    prefix = parts[0].ToLowerInvariant();
                    if (prefix != "source" && prefix != "target")
                    {
                        throw Error();
                    }
                }
            }
            if (IsLinkQuery && name.Equals(LinkTypeField, StringComparison.OrdinalIgnoreCase))
            {
                return LinkTypeField;
            }
            FieldDefinition found = store.Element.Elements("type").Select(t => new WorkItemType(t)).SelectMany(t => t.Definitions).FirstOrDefault(d =>
                    name.Equals(d.ReferenceName, StringComparison.OrdinalIgnoreCase) || name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                throw Error();
            }
            return found.ReferenceName;
        }

        private bool Accept(string token)
        {
            if (position < tokens.Count && tokens[position].Equals(token, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }
            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
            {
                throw Error();
            }
        }

        private string Next()
        {
            if (position >= tokens.Count)
            {
                throw Error();
            }
            return tokens[position++];
        }

        private ValidationException Error()
        {
            return new ValidationException("The query is not valid near '" + (position < tokens.Count ? tokens[position] : "the end") + "'.");
        }
    }
}
