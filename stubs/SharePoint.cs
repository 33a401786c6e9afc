// Stand-in for SharePoint, the host program, which can't be had here: the members that
// src/ calls, with sites and lists kept in memory for the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public class SPFeature
    {
        public object Parent { get; set; }
    }

    public static class SPSecurity
    {
        /// <summary>
        /// The delegate runs under the caller's own identity here, while SharePoint runs it as the
        /// application pool account.
        /// </summary>
        public static void RunWithElevatedPrivileges(Action secureCode) => secureCode();
    }

    public class SPSite : IDisposable
    {
        private static readonly Dictionary<string, SPListCollection> Sites = new Dictionary<string, SPListCollection>();
        private readonly string url;

        public SPSite(string url) { this.url = url; }

        public SPWeb OpenWeb()
        {
            if (!Sites.ContainsKey(url)) Sites[url] = new SPListCollection();
            return new SPWeb { Lists = Sites[url] };
        }

        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        public bool AllowUnsafeUpdates { get; set; }
        public SPListCollection Lists { get; internal set; }
        public void Dispose() { }
    }

    public enum SPListTemplateType { GenericList = 100 }

    public class SPListCollection
    {
        private readonly Dictionary<string, SPList> lists = new Dictionary<string, SPList>();

        public SPList this[string title] =>
            lists.TryGetValue(title, out var list) ? list : throw new ArgumentException("No list named " + title);

        /// <summary>
        /// Description and template type are ignored and the list has no columns; a duplicate title
        /// throws the dictionary's ArgumentException rather than SharePoint's SPException.
        /// </summary>
        public void Add(string title, string description, SPListTemplateType templateType) => lists.Add(title, new SPList());
    }

    public class SPList
    {
        internal readonly SortedDictionary<int, Dictionary<string, object>> Rows = new SortedDictionary<int, Dictionary<string, object>>();
        internal int LastId;

        public SPListItemCollection Items => Select(fields => true);

        public SPListItem AddItem() => new SPListItem(this, 0, new Dictionary<string, object>());

        public SPListItem GetItemById(int id) =>
            Rows.ContainsKey(id) ? new SPListItem(this, id, Rows[id]) : throw new ArgumentException("No item with ID " + id);

        /// <summary>Evaluates the one CAML form the sync writes: Where, Eq, FieldRef and Value.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement eq = XElement.Parse(query.Query).Element("Eq");
            string field = eq.Element("FieldRef").Attribute("Name").Value;
            string value = eq.Element("Value").Value;
            return Select(fields => fields.TryGetValue(field, out var v) && Equals(v, value));
        }

        private SPListItemCollection Select(Func<Dictionary<string, object>, bool> match) =>
            new SPListItemCollection(Rows.Where(r => match(r.Value)).Select(r => new SPListItem(this, r.Key, r.Value)));
    }

    public class SPListItemCollection : List<SPListItem>
    {
        internal SPListItemCollection(IEnumerable<SPListItem> items) : base(items) { }
    }

    public class SPListItem
    {
        private readonly SPList list;
        private readonly Dictionary<string, object> fields;

        internal SPListItem(SPList list, int id, Dictionary<string, object> fields)
        {
            this.list = list;
            ID = id;
            this.fields = new Dictionary<string, object>(fields);
        }

        public int ID { get; private set; }

        public object this[string fieldName]
        {
            // Any field name is accepted and an unset one reads as null, whereas SharePoint throws
            // ArgumentException for a field the list does not define.
            get => fields.TryGetValue(fieldName, out var value) ? value : null;
            set => fields[fieldName] = value;
        }

        public void Update()
        {
            if (ID == 0) ID = ++list.LastId;
            list.Rows[ID] = new Dictionary<string, object>(fields);
        }

        public void Delete() => list.Rows.Remove(ID);
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>SyncAdUserJob.cs imports this namespace and calls nothing in it.</summary>
    public static class SPUtility { }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPService { }

    public class SPServer { }

    public enum SPJobLockType { Job }

    public abstract class SPSchedule { }

    public class SPMinuteSchedule : SPSchedule
    {
        public int BeginSecond { get; set; }
        public int EndSecond { get; set; }
        public int Interval { get; set; }
    }

    public class SPWebApplication
    {
        /// <summary>
        /// Plays IIS's part: marks the AppDomain as a hosted web app rooted at the folder, so that
        /// Mono's WebConfigurationManager reads that folder's web.config.
        /// </summary>
        public SPWebApplication(string name, string folder)
        {
            Name = name;
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", folder);
        }

        public string Name { get; }
        public List<SPJobDefinition> JobDefinitions { get; } = new List<SPJobDefinition>();
    }

    public class SPJobDefinition
    {
        public SPJobDefinition() { }

        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
        {
            Name = name;
            Parent = service;
        }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
        {
            Name = name;
            Parent = webApplication;
        }

        public string Name { get; }
        public string Title { get; set; }
        public object Parent { get; }
        public SPSchedule Schedule { get; set; }

        /// <summary>
        /// Server and lock type were ignored, and only a job whose parent is a web application gets
        /// registered, in memory; SharePoint stores every job in its configuration database.
        /// </summary>
        public void Update()
        {
            var jobs = (Parent as SPWebApplication)?.JobDefinitions;
            if (jobs != null && !jobs.Contains(this)) jobs.Add(this);
        }

        public void Delete() => (Parent as SPWebApplication)?.JobDefinitions.Remove(this);

        public virtual void Execute(Guid targetInstanceId) { }
    }
}
