// Stand-in for Microsoft's TFS client and server: the work item store, work items, their fields, links and attachments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Common;

namespace Microsoft.TeamFoundation.WorkItemTracking.Common
{
    /// <summary>
    /// The fields that every work item type has, by their names in the System namespace.
    /// </summary>
    public enum CoreField
    {
        /// <summary>
        /// Only three members here, while the real CoreField enum has many more, such as Id and
        /// AssignedTo.
        /// </summary>
        Title,
        State,
        Reason
    }

    public enum FieldType
    {
        String,
        Integer,
        Double,
        Boolean,
        DateTime,
        PlainText,
        Html,
        History
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// A query, a link or a work item that is not valid.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message) { }
    }

    /// <summary>
    /// The work item is not there, or the user may not read it.
    /// </summary>
    public class DeniedOrNotExistException : Exception
    {
        public DeniedOrNotExistException(string message) : base(message) { }
    }

    /// <summary>
    /// The work items of a project collection.
    /// </summary>
    public class WorkItemStore
    {
        internal readonly ServerData Data;
        internal readonly XElement Element;

        public WorkItemStore(TfsTeamProjectCollection teamProjectCollection)
        {
            Data = teamProjectCollection.Data;
            Element = teamProjectCollection.Element;
        }

        public ProjectCollection Projects
        {
            get { return new ProjectCollection(Element.Elements("project").Select(p => new Project(p))); }
        }

        public WorkItem GetWorkItem(int id)
        {
            if (id <= 0)
            {
                throw new ArgumentOutOfRangeException("id", id, "A work item id is greater than 0.");
            }
            WorkItem item = AllWorkItems().FirstOrDefault(w => w.Id == id);
            if (item == null)
            {
                throw new DeniedOrNotExistException("Work item " + id + " does not exist, or you may not read it.");
            }
            return item;
        }

        internal IEnumerable<WorkItem> AllWorkItems()
        {
            return Element.Elements("project").Elements("workitem").Select(w => new WorkItem(this, w));
        }
    }

    public class ProjectCollection : IEnumerable
    {
        private readonly List<Project> projects;

        internal ProjectCollection(IEnumerable<Project> projects)
        {
            this.projects = projects.ToList();
        }

        public Project this[string projectName]
        {
            get { return projects.First(p => p.Name == projectName); }
        }

        public IEnumerator GetEnumerator()
        {
            return projects.GetEnumerator();
        }
    }

    public class Project
    {
        private readonly XElement element;

        internal Project(XElement element)
        {
            this.element = element;
        }

        public string Name
        {
            get { return (string)element.Attribute("name"); }
        }

        public StoredQueryCollection StoredQueries
        {
            get { return new StoredQueryCollection(element.Elements("query").Select(q => new StoredQuery(this, q))); }
        }
    }

    public class StoredQueryCollection : IEnumerable
    {
        private readonly List<StoredQuery> queries;

        internal StoredQueryCollection(IEnumerable<StoredQuery> queries)
        {
            this.queries = queries.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return queries.GetEnumerator();
        }
    }

    /// <summary>
    /// A query that a project keeps, its text as it was written (with @project and @me left in).
    /// </summary>
    public class StoredQuery
    {
        internal StoredQuery(Project project, XElement element)
        {
            Project = project;
            Name = (string)element.Attribute("name");
            QueryText = element.Value;
        }

        public Project Project { get; private set; }

        public string Name { get; private set; }

        public string QueryText { get; private set; }
    }

    /// <summary>
    /// A work item type: its fields (after System.Id, System.TeamProject and System.WorkItemType) and its states.
    /// </summary>
    public class WorkItemType
    {
        private readonly XElement element;

        internal readonly List<FieldDefinition> Definitions = new List<FieldDefinition>
        {
            new FieldDefinition("System.Id", "ID", FieldType.Integer),
            new FieldDefinition("System.TeamProject", "Team Project", FieldType.String),
            new FieldDefinition("System.WorkItemType", "Work Item Type", FieldType.String)
        };

        internal WorkItemType(XElement element)
        {
            this.element = element;
            Definitions.AddRange(element.Elements("field").Select(f => new FieldDefinition(f)));
        }

        public string Name
        {
            get { return (string)element.Attribute("name"); }
        }

        internal IEnumerable<string> States
        {
            get { return element.Elements("state").Select(s => (string)s.Attribute("name")); }
        }

        internal IEnumerable<string> Reasons(string state)
        {
            XElement found = ServerData.Child(element, "state", state);
            return found == null ? new string[0] : ((string)found.Attribute("reasons")).Split(',');
        }
    }

    /// <summary>
    /// What a field is: its names, type, label and rules.
    /// </summary>
    public class FieldDefinition
    {
        internal readonly string ReferenceName, Name, Label, Values;
        internal readonly bool IsReadOnly, IsRequired;

        internal FieldDefinition(string referenceName, string name, FieldType type)
        {
            ReferenceName = referenceName;
            Name = name;
            FieldType = type;
            IsReadOnly = true;
        }

        internal FieldDefinition(XElement element)
        {
            ReferenceName = (string)element.Attribute("refname");
            Name = (string)element.Attribute("name");
            FieldType = (FieldType)Enum.Parse(typeof(FieldType), (string)element.Attribute("type"));
            Label = (string)element.Attribute("label");
            Values = (string)element.Attribute("values");
            IsReadOnly = (string)element.Attribute("readonly") == "true";
            IsRequired = (string)element.Attribute("required") == "true";
        }

        public FieldType FieldType { get; private set; }

        public Type SystemType
        {
            get
            {
                switch (FieldType)
                {
                    case FieldType.Integer: return typeof(int);
                    case FieldType.Double: return typeof(double);
                    case FieldType.Boolean: return typeof(bool);
                    case FieldType.DateTime: return typeof(DateTime);
                    default: return typeof(string);
                }
            }
        }

        /// <summary>
        /// A value as the data file writes it, typed by the field's type; an unset value is null.
        /// </summary>
        internal object Parse(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return null;
            }
            if (SystemType == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }
            return Convert.ChangeType(text, SystemType, CultureInfo.InvariantCulture);
        }

        internal static string Format(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }

    public class FieldCollection : IEnumerable
    {
        private readonly List<Field> fields;

        internal FieldCollection(IEnumerable<Field> fields)
        {
            this.fields = fields.ToList();
        }

        public Field this[string name]
        {
            // Matches only the reference name and gives null for a field the type lacks, while the
            // real indexer also takes the field's friendly name and throws
            // FieldDefinitionNotExistException for an unknown one.
            get { return fields.FirstOrDefault(f => f.ReferenceName == name); }
        }

        public Field this[CoreField field]
        {
            get { return this["System." + field]; }
        }

        public bool Contains(string fieldName)
        {
            return this[fieldName] != null;
        }

        public IEnumerator GetEnumerator()
        {
            return fields.GetEnumerator();
        }
    }

    /// <summary>
    /// A field of an open work item.
    /// </summary>
    public class Field
    {
        private readonly WorkItem item;

        internal Field(WorkItem item, FieldDefinition definition)
        {
            this.item = item;
            FieldDefinition = definition;
        }

        public FieldDefinition FieldDefinition { get; private set; }

        public string Name
        {
            get { return FieldDefinition.Name; }
        }

        public string ReferenceName
        {
            get { return FieldDefinition.ReferenceName; }
        }

        public object Value
        {
            get { return item.Values[ReferenceName]; }
            set { item.Values[ReferenceName] = value; }
        }

        public bool IsEditable
        {
            get { return !FieldDefinition.IsReadOnly; }
        }

        public bool IsRequired
        {
            get { return FieldDefinition.IsRequired; }
        }

        public bool IsLimitedToAllowedValues
        {
            get { return FieldDefinition.Values != null || ReferenceName == "System.State" || ReferenceName == "System.Reason"; }
        }

        /// <summary>
        /// The field's allowed values; System.State's are its type's states, System.Reason's the reasons of the current state.
        /// </summary>
        public AllowedValuesCollection AllowedValues
        {
            get
            {
                IEnumerable<string> values = FieldDefinition.Values == null ? new string[0] : FieldDefinition.Values.Split(',');
                if (ReferenceName == "System.State")
                {
                    values = item.Type.States;
                }
                else if (ReferenceName == "System.Reason")
                {
                    values = item.Type.Reasons(Convert.ToString(item[CoreField.State]));
                }
                return new AllowedValuesCollection(values.Select(FieldDefinition.Parse));
            }
        }
    }

    public class AllowedValuesCollection : IEnumerable
    {
        private readonly List<object> values;

        internal AllowedValuesCollection(IEnumerable<object> values)
        {
            this.values = values.ToList();
        }

        public int Count
        {
            get { return values.Count; }
        }

        internal bool Contains(object value)
        {
            return values.Contains(value);
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }

    /// <summary>
    /// A work item. Changes stay in the open item until Save() writes them into the data file.
    /// </summary>
    public class WorkItem
    {
        private readonly WorkItemStore store;
        private readonly XElement element;
        private Dictionary<string, object> saved;

        internal Dictionary<string, object> Values;

        internal WorkItem(WorkItemStore store, XElement element)
        {
            this.store = store;
            this.element = element;
            Project = new Project(element.Parent);
            Type = new WorkItemType(ServerData.Child(store.Element, "type", (string)element.Attribute("type")));
            Fields = new FieldCollection(Type.Definitions.Select(d => new Field(this, d)));
            Load();
        }

        public int Id
        {
            get { return (int)element.Attribute("id"); }
        }

        public string Title
        {
            get { return (string)Get("System.Title"); }
        }

        public string State
        {
            get { return (string)Get("System.State"); }
        }

        public string Description
        {
            get { return (string)Get("System.Description"); }
        }

        public WorkItemType Type { get; private set; }

        public Project Project { get; private set; }

        public FieldCollection Fields { get; private set; }

        public LinkCollection Links { get; private set; }

        public AttachmentCollection Attachments { get; private set; }

        /// <summary>
        /// The form's layout: a Control for each field of the type that has a label.
        /// </summary>
        public string DisplayForm
        {
            get
            {
                // Builds only a flat Form of Control elements, one per labelled field, while the
                // real DisplayForm gives the type's full form layout with its groups and tabs.
                return new XElement("Form", Type.Definitions.Where(d => d.Label != null).Select(d =>
                    new XElement("Control", new XAttribute("FieldName", d.ReferenceName), new XAttribute("Label", d.Label)))).ToString();
            }
        }

        public object this[CoreField field]
        {
            get { return Fields[field].Value; }
            set { Fields[field].Value = value; }
        }

        public bool IsDirty
        {
            get { return Values.Any(v => !Equals(v.Value, saved[v.Key])) || Links.IsChanged; }
        }

        internal object Get(string referenceName)
        {
            object value;
            return Values.TryGetValue(referenceName, out value) ? value : null;
        }

        private void Load()
        {
            saved = new Dictionary<string, object>();
            foreach (FieldDefinition definition in Type.Definitions)
            {
                XElement value = element.Elements("value").FirstOrDefault(v => (string)v.Attribute("field") == definition.ReferenceName);
                string text = value == null ? null : value.Value;
                switch (definition.ReferenceName)
                {
                    case "System.Id": text = (string)element.Attribute("id"); break;
                    case "System.TeamProject": text = Project.Name; break;
                    case "System.WorkItemType": text = Type.Name; break;
                }
                saved[definition.ReferenceName] = definition.Parse(text);
            }
            Reset();
        }

        /// <summary>
        /// Does nothing in this stub, while the real PartialOpen opens the item for editing; here
        /// every item can be edited as soon as it is read.
        /// </summary>
        public void PartialOpen()
        {
        }

        /// <summary>
        /// Also does nothing here, so the item stays usable and its unsaved changes stay in memory.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// Drops every change since the item was read or saved.
        /// </summary>
        public void Reset()
        {
            Values = new Dictionary<string, object>(saved);
            Links = new LinkCollection(element.Elements().Select(Link.Read).Where(l => l != null));
            Attachments = new AttachmentCollection(element.Elements("attachment").Select(a => new Attachment(a)));
        }

        /// <summary>
        /// The fields whose value is not valid: required and empty, or not one that a limited field allows.
        /// </summary>
        public ArrayList Validate()
        {
            ArrayList invalid = new ArrayList();
            foreach (Field field in Fields)
            {
                bool empty = field.Value == null || field.Value.Equals("");
                if (empty ? field.IsRequired : field.IsLimitedToAllowedValues && !field.AllowedValues.Contains(field.Value))
                {
                    invalid.Add(field);
                }
            }
            return invalid;
        }

        /// <summary>
        /// Writes the changed values, the new links and the changed link comments into the data file.
        /// </summary>
        public void Save()
        {
            if (Validate().Count > 0)
            {
                throw new ValidationException("Work item " + Id + " has fields that are not valid.");
            }
            foreach (KeyValuePair<string, object> value in Values.Where(v => !Equals(v.Value, saved[v.Key])))
            {
                element.Elements("value").Where(v => (string)v.Attribute("field") == value.Key).Remove();
                string text = FieldDefinition.Format(value.Value);
                if (text.Length > 0)
                {
                    element.Add(new XElement("value", new XAttribute("field", value.Key), text));
                }
            }
            foreach (Link link in Links)
            {
                link.Write(element);
            }
            store.Data.Save();
            Load();
        }
    }

    public class RegisteredLinkType
    {
        internal RegisteredLinkType(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// One end of a work-item link type: its name, the link type, and its id (negative for the reverse end).
    /// </summary>
    public class WorkItemLinkTypeEnd
    {
        internal static readonly WorkItemLinkTypeEnd[] All =
        {
            new WorkItemLinkTypeEnd("Related", "System.LinkTypes.Related", 1),
            new WorkItemLinkTypeEnd("Child", "System.LinkTypes.Hierarchy-Forward", 2),
            new WorkItemLinkTypeEnd("Parent", "System.LinkTypes.Hierarchy-Reverse", -2),
            new WorkItemLinkTypeEnd("Successor", "System.LinkTypes.Dependency-Forward", 3),
            new WorkItemLinkTypeEnd("Predecessor", "System.LinkTypes.Dependency-Reverse", -3),
            new WorkItemLinkTypeEnd("Test Case", "Microsoft.VSTS.TestCase.SharedStepReferencedBy-Forward", 4),
            new WorkItemLinkTypeEnd("Shared Steps", "Microsoft.VSTS.TestCase.SharedStepReferencedBy-Reverse", -4),
            new WorkItemLinkTypeEnd("Tested By", "Microsoft.VSTS.Common.TestedBy-Forward", 5),
            new WorkItemLinkTypeEnd("Tests", "Microsoft.VSTS.Common.TestedBy-Reverse", -5)
        };

        internal readonly string LinkType;
        internal readonly int Id;

        private WorkItemLinkTypeEnd(string name, string linkType, int id)
        {
            Name = name;
            LinkType = linkType;
            Id = id;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// A link of a work item, read from its hyperlink, link or externallink element.
    /// </summary>
    public abstract class Link
    {
        internal XElement Element;

        protected Link(string linkType, XElement element)
        {
            ArtifactLinkType = new RegisteredLinkType(linkType);
            Element = element;
            Comment = SavedComment;
        }

        public RegisteredLinkType ArtifactLinkType { get; private set; }

        public string Comment { get; set; }

        internal string SavedComment
        {
            get { return Element == null ? "" : (string)Element.Attribute("comment") ?? ""; }
        }

        internal static Link Read(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "hyperlink": return new Hyperlink((string)element.Attribute("location"), element);
                case "link": return new RelatedLink(element);
                case "externallink": return new ExternalLink(element);
                default: return null;
            }
        }

        internal void Write(XElement item)
        {
            if (Element == null)
            {
                item.Add(new XElement("hyperlink", new XAttribute("location", ((Hyperlink)this).Location), new XAttribute("comment", Comment ?? "")));
            }
            else if (Comment != SavedComment)
            {
                Element.SetAttributeValue("comment", Comment);
            }
        }
    }

    public class Hyperlink : Link
    {
        public Hyperlink(string location) : this(location, null) { }

        internal Hyperlink(string location, XElement element) : base("Workitem Hyperlink", element)
        {
            Location = location;
        }

        public string Location { get; private set; }
    }

    /// <summary>
    /// A link to another work item; its type attribute names a link type end.
    /// </summary>
    public class RelatedLink : Link
    {
        internal RelatedLink(XElement element) : base("Related Workitem", element)
        {
            LinkTypeEnd = WorkItemLinkTypeEnd.All.FirstOrDefault(e => e.Name == (string)element.Attribute("type"));
            RelatedWorkItemId = (int)element.Attribute("target");
        }

        public WorkItemLinkTypeEnd LinkTypeEnd { get; private set; }

        public int RelatedWorkItemId { get; private set; }
    }

    public class ExternalLink : Link
    {
        internal ExternalLink(XElement element) : base((string)element.Attribute("type"), element)
        {
            LinkedArtifactUri = (string)element.Attribute("uri");
        }

        public string LinkedArtifactUri { get; private set; }
    }

    public class WorkItemLink : Link
    {
        /// <summary>
        /// Cannot be built from outside, and LinkTypeEnd, SourceId and TargetId are never set,
        /// while the real WorkItemLink has public constructors that take a link type end and work
        /// item ids.
        /// </summary>
        internal WorkItemLink() : base("Work Item Link", null) { }

        public WorkItemLinkTypeEnd LinkTypeEnd { get; private set; }

        public int SourceId { get; private set; }

        public int TargetId { get; private set; }
    }

    public class LinkCollection : IEnumerable
    {
        private readonly List<Link> links;

        internal LinkCollection(IEnumerable<Link> links)
        {
            this.links = links.ToList();
        }

        internal bool IsChanged
        {
            get { return links.Any(l => l.Element == null || l.Comment != l.SavedComment); }
        }

        /// <summary>
        /// Adds a link; a hyperlink to a location that the item already links to is not valid.
        /// </summary>
        public void Add(Link link)
        {
            Hyperlink hyperlink = link as Hyperlink;
            if (hyperlink != null && links.OfType<Hyperlink>().Any(h => h.Location == hyperlink.Location))
            {
                throw new ValidationException("The work item already links to " + hyperlink.Location + ".");
            }
            links.Add(link);
        }

        public bool Contains(Link link)
        {
            return links.Contains(link);
        }

        public IEnumerator GetEnumerator()
        {
            return links.GetEnumerator();
        }
    }

    public class Attachment
    {
        internal Attachment(XElement element)
        {
            Name = (string)element.Attribute("name");
            Length = (long)element.Attribute("length");
            Comment = (string)element.Attribute("comment");
        }

        public string Name { get; private set; }

        public long Length { get; private set; }

        public string Comment { get; private set; }
    }

    public class AttachmentCollection : IEnumerable
    {
        private readonly List<Attachment> attachments;

        internal AttachmentCollection(IEnumerable<Attachment> attachments)
        {
            this.attachments = attachments.ToList();
        }

        public bool Contains(Attachment attachment)
        {
            return attachments.Contains(attachment);
        }

        public IEnumerator GetEnumerator()
        {
            return attachments.GetEnumerator();
        }
    }
}
