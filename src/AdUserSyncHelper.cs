/*
 * Copies directory user accounts that have a manager into the SharePoint list "Active Directory
 * Users", keyed by account name, and deletes list rows whose account can no longer be found. Sync
 * searches the directory and, for each user with a manager, opens the manager's entry and hands
 * both to SaveItemIfNotExists, which inserts a row or refreshes it when the directory's
 * whenChanged is newer. RemoveItemsIfNotExistInAd walks the list and runs one directory lookup per
 * row, deleting the unmatched ones. The four constructor settings are shared by every method, and
 * each list access opens its own site and web.
 */
using System;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using Microsoft.SharePoint;

namespace SyncAdUserToList
{
    class AdUserSyncHelper
    {
        private string SyncPath { get; set; }
        private string UserName { get; set; }
        private string Password { get; set; }
        private string SiteUrl { get; set; }

        public AdUserSyncHelper(string syncPath, string userName, string password, string siteUrl)
        {
            SyncPath = syncPath;
            UserName = userName;
            Password = password;
            SiteUrl = siteUrl;
        }

        public void Sync()
        {
            using (DirectoryEntry myLdapConnection = new DirectoryEntry(SyncPath, UserName, Password))
            {
                // Requiring the person category as well as the user class keeps computer accounts
                // out, since they also carry the user class.
                String ldapFilter = "(&(objectClass=user)(objectCategory=person))";

                String[] ldapReturnValues = { "title", "whenChanged", "displayName", "department", "sAMAccountName", "userPrincipalName", "manager" };
                using (DirectorySearcher searcher = new DirectorySearcher(myLdapConnection, ldapFilter, ldapReturnValues, SearchScope.Subtree))
                {
                    // A non-zero page size turns on paged searching, so users beyond the server's
                    // per-query size limit are still returned.
                    searcher.PageSize = 1000;
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult res in results)
                        {
                            using (DirectoryEntry item = res.GetDirectoryEntry())
                            {
                                // Users with no manager are skipped entirely, so they are never
                                // added to or updated in the list.
                                if (item.Properties["manager"].Value == null) continue;
                                String managerFullLdapName = item.Properties["manager"].Value.ToString();
                                // The manager attribute holds a distinguished name; it is bound
                                // with the process's own credentials, not the UserName and
                                // Password used for the search.
                                using (DirectoryEntry manager = new DirectoryEntry("LDAP://" + managerFullLdapName))
                                {
                                    SaveItemIfNotExists(item, manager);
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Opens the site, looks up rows whose UserName equals the account name, and inserts a row
        /// when none match; otherwise it compares timestamps. For example, a stored WhenModified of
        /// 10:00 and a directory whenChanged of 10:05 triggers an update, while equal values leave
        /// the row alone.
        /// </summary>
        private void SaveItemIfNotExists(DirectoryEntry user, DirectoryEntry manager)
        {
            using (SPSite site = new SPSite(SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Writes are wrapped in AllowUnsafeUpdates, which is switched back off once
                    // the insert or update is done.
                    web.AllowUnsafeUpdates = true;
                    var list = web.Lists["Active Directory Users"];
                    var query = new SPQuery();
                    // Escaping the account name keeps characters such as < or & from breaking the
                    // XML of the query.
                    query.Query = "<Where><Eq><FieldRef Name='UserName' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(user.Properties["sAMAccountName"].Value.ToString()) + "</Value></Eq></Where>";
                    var searchResult = list.GetItems(query);
                    if (searchResult.Count == 0)
                    {
                        var spItem = list.AddItem();
                        // Optional attributes fall back to "Not Set"; account name and whenChanged
                        // are read without a null check and throw if absent.
                        spItem["Full Name"] = user.Properties["displayName"].Value == null ? "Not Set" : user.Properties["displayName"].Value.ToString();
                        spItem["UserName"] = user.Properties["sAMAccountName"].Value.ToString();
                        spItem["Position"] = user.Properties["title"].Value == null ? "Not Set" : user.Properties["title"].Value.ToString();
                        spItem["Department"] = user.Properties["department"].Value == null ? "Not Set" : user.Properties["department"].Value.ToString();
                        spItem["Email"] = user.Properties["userPrincipalName"].Value == null ? "Not Set" : user.Properties["userPrincipalName"].Value.ToString();
                        spItem["ManagerEmail"] = manager.Properties["userPrincipalName"].Value == null ? "Not Set" : manager.Properties["userPrincipalName"].Value.ToString();
                        spItem["WhenModified"] = (DateTime)user.Properties["whenChanged"].Value;
                        spItem.Update();
                    }
                    else
                    {
                        // If several rows share the account name, only the first is compared and
                        // updated; an empty WhenModified field makes this cast throw.
                        DateTime whenAdModified = (DateTime)searchResult[0]["WhenModified"];
                        DateTime newUserModifyDate = (DateTime)user.Properties["whenChanged"].Value;

                        // Strictly greater, so an unchanged account costs no write.
                        if (newUserModifyDate > whenAdModified)
                        {
                            var spItem = searchResult[0];
                            spItem["Full Name"] = user.Properties["displayName"].Value == null ? "Not Set" : user.Properties["displayName"].Value.ToString();
                            spItem["UserName"] = user.Properties["sAMAccountName"].Value.ToString();
                            spItem["Position"] = user.Properties["title"].Value == null ? "Not Set" : user.Properties["title"].Value.ToString();
                            spItem["Department"] = user.Properties["department"].Value == null ? "Not Set" : user.Properties["department"].Value.ToString();
                            spItem["Email"] = user.Properties["userPrincipalName"].Value == null ? "Not Set" : user.Properties["userPrincipalName"].Value.ToString();
                            spItem["ManagerEmail"] = manager.Properties["userPrincipalName"].Value == null ? "Not Set" : manager.Properties["userPrincipalName"].Value.ToString();
                            spItem["WhenModified"] = (DateTime)user.Properties["whenChanged"].Value;
                            spItem.Update();
                        }
                    }
                    web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        /// Each row triggers its own directory bind and search, so the cost grows with the list
        /// size; a row with an empty UserName throws on ToString.
        /// </summary>
        public void RemoveItemsIfNotExistInAd()
        {
            using (SPSite site = new SPSite(SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    var listItems = web.Lists["Active Directory Users"].Items;
                    foreach (SPListItem spItem in listItems)
                    {
                        if (!IsItemExistInAd(spItem["UserName"].ToString()))
                        {
                            DeleteItem(spItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reopens the site and fetches the item by ID, deleting a fresh copy instead of the
        /// instance being enumerated by the caller.
        /// </summary>
        private void DeleteItem(SPListItem spItem)
        {
            using (SPSite site = new SPSite(SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;
                    var list = web.Lists["Active Directory Users"];
                    var itemToDelete = list.GetItemById(spItem.ID);
                    itemToDelete.Delete();
                    web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        /// Returns true when any object with this account name exists under SyncPath; the
        /// searcher's default subtree scope is used and the filter does not restrict the object
        /// class.
        /// </summary>
        private bool IsItemExistInAd(string sAMAccountName)
        {
            using (DirectoryEntry myLdapConnection = new DirectoryEntry(SyncPath, UserName, Password))
            {
                using (DirectorySearcher search = new DirectorySearcher(myLdapConnection, string.Format("(sAMAccountName={0})", EscapeLdapFilterValue(sAMAccountName))))
                {
                    var result = search.FindOne();

                    if (result == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Escapes the characters that carry meaning in an LDAP filter as a backslash plus two hex
        /// digits, so "a*b" becomes "a\2ab" and cannot act as a wildcard; null is returned
        /// unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) return value;
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }

    }
}
