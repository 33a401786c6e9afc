// Stand-in for Windows' ADSI-backed System.DirectoryServices, which can't be had here: the
// members that src/ calls, handing the LDAP work on to Mono's Novell.Directory.Ldap.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Asn1;

namespace System.DirectoryServices
{
    public enum SearchScope { Base, OneLevel, Subtree }

    public class DirectoryEntry : IDisposable
    {
        private const string GeneralizedTime = "1.3.6.1.4.1.1466.115.121.1.24";
        private PropertyCollection properties;

        /// <summary>
        /// Takes "LDAP://host[:port]/DN", or "LDAP://DN", which binds to this machine standing for
        /// the domain's controller; the user name is the bind DN, none meaning an anonymous bind.
        /// </summary>
        public DirectoryEntry(string path, string username, string password)
        {
            string rest = path.Substring("LDAP://".Length);
            int slash = rest.IndexOf('/');
            bool hasServer = slash >= 0 && !rest.Substring(0, slash).Contains("=");
            Server = hasServer ? rest.Substring(0, slash) : "localhost";
            Dn = hasServer ? rest.Substring(slash + 1) : rest;
            UserName = username;
            Password = password;
        }

        public DirectoryEntry(string path) : this(path, null, null) { }

        internal string Server { get; }
        internal string Dn { get; }
        internal string UserName { get; }
        internal string Password { get; }

        /// <summary>Read once on first use; Generalized Time attributes come back as UTC DateTime.</summary>
        public PropertyCollection Properties
        {
            get
            {
                if (properties != null) return properties;
                LdapConnection connection = Connect();
                try
                {
                    LdapSchema schema = connection.FetchSchema(connection.GetSchemaDN());
                    properties = new PropertyCollection();
                    foreach (LdapAttribute attribute in connection.Read(Dn).getAttributeSet())
                    {
                        bool isTime = schema.getAttributeSchema(attribute.Name)?.SyntaxString == GeneralizedTime;
                        // Only an attribute's first value is kept, as a string or DateTime; ADSI
                        // gives a multi-valued attribute's Value as an object array.
                        properties.Values[attribute.Name] = isTime
                            ? DateTime.ParseExact(attribute.StringValue, new[] { "yyyyMMddHHmmss'Z'", "yyyyMMddHHmmss.FFFFFFF'Z'" },
                                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
                            : (object)attribute.StringValue;
                    }
                    return properties;
                }
                finally { connection.Disconnect(); }
            }
        }

        internal LdapConnection Connect()
        {
            string[] hostAndPort = Server.Split(':');
            var connection = new LdapConnection();
            connection.Connect(hostAndPort[0], hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : 389);
            // With no user name this makes an anonymous bind, whereas ADSI binds a null user name
            // with the current process's Windows credentials.
            if (UserName != null) connection.Bind(UserName, Password);
            return connection;
        }

        /// <summary>
        /// Releases nothing, since each connection here closes when its read ends; ADSI's
        /// DirectoryEntry frees its bound object on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public class PropertyCollection
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public PropertyValueCollection this[string propertyName] =>
            new PropertyValueCollection { Value = Values.TryGetValue(propertyName, out var value) ? value : null };
    }

    public class PropertyValueCollection
    {
        public object Value { get; internal set; }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;
        private readonly string filter;
        private readonly string[] propertiesToLoad;
        private readonly SearchScope scope;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
        {
            this.searchRoot = searchRoot;
            this.filter = filter;
            this.propertiesToLoad = propertiesToLoad;
            this.scope = scope;
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter) : this(searchRoot, filter, null, SearchScope.Subtree) { }

        private const string PagedResults = "1.2.840.113556.1.4.319";

        /// <summary>Above 0, results come in pages of this size (RFC 2696), past the server's size limit.</summary>
        public int PageSize { get; set; }

        /// <summary>Without pages, what came before the server's size limit is all there is, as with ADSI.</summary>
        public SearchResultCollection FindAll()
        {
            LdapConnection connection = searchRoot.Connect();
            try
            {
                var results = new SearchResultCollection();
                sbyte[] cookie = new sbyte[0];
                do
                {
                    // No size limit is asked for, as DirectorySearcher.SizeLimit is 0: the server's holds.
                    LdapSearchConstraints constraints = connection.SearchConstraints;
                    constraints.MaxResults = 0;
                    if (PageSize > 0)
                    {
                        var request = new Asn1Sequence(2);
                        request.add(new Asn1Integer(PageSize));
                        request.add(new Asn1OctetString(cookie));
                        constraints.setControls(new LdapControl(PagedResults, false, request.getEncoding(new LBEREncoder())));
                    }
                    LdapSearchResults found = connection.Search(searchRoot.Dn, (int)scope, filter, propertiesToLoad, false, constraints);
                    try
                    {
                        while (found.hasMore())
                        {
                            string path = "LDAP://" + searchRoot.Server + "/" + found.next().DN;
                            results.Add(new SearchResult(new DirectoryEntry(path, searchRoot.UserName, searchRoot.Password)));
                        }
                    }
                    catch (LdapException e) when (e.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED) { }
                    LdapControl page = found.ResponseControls?.FirstOrDefault(control => control.ID == PagedResults);
                    cookie = page == null ? new sbyte[0]
                        : ((Asn1OctetString)((Asn1Sequence)new LBERDecoder().decode(page.getValue())).get_Renamed(1)).byteValue();
                } while (cookie.Length > 0);
                return results;
            }
            finally { connection.Disconnect(); }
        }

        public SearchResult FindOne()
        {
            SearchResultCollection results = FindAll();
            return results.Count == 0 ? null : results[0];
        }

        /// <summary>
        /// Empty, unlike the library's DirectorySearcher, which frees its handles; this one holds
        /// no connection past FindAll.
        /// </summary>
        public void Dispose() { }
    }

    public class SearchResultCollection : List<SearchResult>, IDisposable
    {
        public void Dispose() { }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry entry;

        internal SearchResult(DirectoryEntry entry) { this.entry = entry; }

        public DirectoryEntry GetDirectoryEntry() => entry;
    }
}
